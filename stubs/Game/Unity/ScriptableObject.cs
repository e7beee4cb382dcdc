// Stand-in for the engine's ScriptableObject: a data object made with CreateInstance, found by Resources.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Makes instances by reflection, registers each with Engine, runs Awake then OnEnable, logging
    /// thrown exceptions.
    /// </summary>
    public class ScriptableObject : Object
    {
        public static ScriptableObject CreateInstance(Type type)
        {
            ScriptableObject so = (ScriptableObject)Activator.CreateInstance(type, true);
            Engine.scriptables.Add(so);
            MethodInfoCall(so, "Awake");
            MethodInfoCall(so, "OnEnable");
            return so;
        }

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        private static void MethodInfoCall(ScriptableObject so, string message)
        {
            System.Reflection.MethodInfo m = Engine.FindMessage(so.GetType(), message);
            if (m == null) return;
            try
            {
                m.Invoke(so, null);
            }
            catch (System.Reflection.TargetInvocationException e)
            {
                Debug.LogError(e.InnerException ?? e);
            }
        }
    }
}
