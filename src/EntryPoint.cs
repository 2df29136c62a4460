/*
 * Registers the prefab plugin with the host. Initialise returns two PluginFunction entries, one
 * bound to PrefabLibraryModule and one to PrefabManagerModule, and then tells PrefabLibraryModule
 * the plugin is initialised. Unload forwards to PrefabLibraryModule.
 */
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Attributes;
using CorePlugins;
using CorePlugins.Attributes;

namespace SolbeTec.Plugins.PrefabPlugin
{
	/// <summary>
	/// Entry point for the IDE plugin.
	/// </summary>
	public sealed class EntryPoint : IPlugin
	{					
		public string Name
		{
			get
			{
				return "PrefabPlugin";
			}
		}			
		
		public void Initialise(out List<PluginFunction> pluginCommands)
		{
			// Here we populate the plugin commands list.
			pluginCommands = new List<PluginFunction>(); // Required.
			pluginCommands.Add(new PluginFunction("open_yy_prefab_library", "open_prefab_library", "Open the Prefab Library", "create", typeof(PrefabLibraryModule)));
			pluginCommands.Add(new PluginFunction("yy_prefab_manager", "ide_loaded", "Open prefab manager", "create", typeof(PrefabManagerModule)));			
			
			// This is the last step of Initialise and runs only after pluginCommands holds both
			// entries.
			PrefabLibraryModule.PluginInitialised();
		}
		
		public string FeatureFlag
		{
			get
			{
				return null;
			}
		}

		public void Unload()
		{
			PrefabLibraryModule.Unload();
		}
	}
}
