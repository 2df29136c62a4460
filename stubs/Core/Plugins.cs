// Stand-in for the IDE host: plug-in interfaces, attributes, module package and Command.execute.

namespace CorePlugins
{
    public interface IPlugin
    {
        string Name { get; }
        string FeatureFlag { get; }
        void Initialise(out List<PluginFunction> _pluginCommands);
        void Unload();
    }

    public class PluginFunction
    {
        public string Name, Event, Caption, Action;
        public Type ModuleType;

        public PluginFunction(string _name, string _event, string _caption, string _action, Type _moduleType)
        {
            Name = _name;
            Event = _event;
            Caption = _caption;
            Action = _action;
            ModuleType = _moduleType;
        }
    }
}

namespace CorePlugins.Attributes
{
    [AttributeUsage(AttributeTargets.Method)]
    public class PluginFunctionAttribute : Attribute
    {
        public string Name, Event, Caption, Action;
        public Type ModuleType;

        public PluginFunctionAttribute(string _name, string _event, string _caption, string _action, Type _moduleType = null)
        {
            Name = _name;
            Event = _event;
            Caption = _caption;
            Action = _action;
            ModuleType = _moduleType;
        }
    }
}

namespace SolbeTec.Core.Attributes
{
    class AttributesNamespace
    {
    }
}

namespace SolbeTec.Core.CoreOS.IDEInterface
{
    class IDEInterfaceNamespace
    {
    }
}

namespace SolbeTec.Framework
{
    class FrameworkNamespace
    {
    }
}

namespace SolbeTec.Plugins
{
    using SolbeTec.GUI;
    using SolbeTec.GUI.Gadgets;

    [AttributeUsage(AttributeTargets.Class)]
    public class ModuleAttribute : Attribute
    {
        public string Name, Caption;

        public ModuleAttribute(string _name, string _caption)
        {
            Name = _name;
            Caption = _caption;
        }
    }

    public interface IProvideIDE
    {
        ModulePackage Package { get; }
        void Initialise(ModulePackage _ide);
    }

    public class ModulePackage
    {
        public IWindowInterface WindowManager;
        public object[] Params;

        public void RestoreDockState(Window _window)
        {
            IdeHost.Host.Log("restore dock state: " + _window?.LocaliseTitle);
        }
    }

    public static class PluginManager
    {
        public static class ResourceEditorManager
        {
            public static void DeactivateModule(Type _type, object _module)
            {
                IdeHost.Plugins.Deactivate(_module);
            }
        }
    }

    public static class Command
    {
        public static object execute(string _name, params object[] _args) => IdeHost.Plugins.Execute(_name, _args);
    }
}
