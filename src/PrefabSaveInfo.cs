/*
 * Declares the callback signatures for reporting a job's progress and its result.
 */
namespace SolbeTec.Plugins.PrefabPlugin
{
    internal delegate void JobProgressCallback(float progressPercent);

    internal delegate void JobResultCallback(bool _bSuccess, object _data = null);
}
