// Stand-in for the IDE host: the event holder the plug-in and gadgets raise.
using System.Reflection;

namespace SolbeTec.Core.Utils
{
    public class WeakEventStruct<T> where T : Delegate
    {
        readonly List<(T d, bool once)> mListeners = new();

        public bool HasListeners
        {
            get { lock (mListeners) return mListeners.Count > 0; }
        }

        public void DoEveryTime(T d)
        {
            lock (mListeners) mListeners.Add((d, false));
        }

        public void DoOnce(T d)
        {
            lock (mListeners) mListeners.Add((d, true));
        }

        public void Remove(T d)
        {
            lock (mListeners) mListeners.RemoveAll(l => l.d.Equals(d));
        }

        public void ClearListeners()
        {
            lock (mListeners) mListeners.Clear();
        }

        public List<object> Throw(params object[] args)
        {
            List<(T d, bool once)> list;
            lock (mListeners)
            {
                list = mListeners.ToList();
                mListeners.RemoveAll(l => l.once);
            }
            var results = new List<object>();
            foreach (var l in list)
            {
                try
                {
                    results.Add(l.d.DynamicInvoke(args));
                }
                catch (TargetInvocationException e) when (e.InnerException != null)
                {
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
            }
            return results;
        }

        public static WeakEventStruct<T> operator +(WeakEventStruct<T> e, T d)
        {
            e.DoEveryTime(d);
            return e;
        }
    }
}
