// Stand-in for Unity's ScriptableObject: CreateInstance with Awake and OnEnable, as Unity sends them.
using System;
using System.Reflection;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        internal bool m_EnabledState;

        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)CreateInstance(typeof(T));
        }

        public static ScriptableObject CreateInstance(Type type)
        {
            if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogError("Instance of " + (type == null ? "null" : type.Name) + " couldn't be created because it is not a ScriptableObject type.");
                return null;
            }

            ScriptableObject so = CreateRaw(type);
            SendCreateMessages(so);
            return so;
        }

        /// <summary>The instance with no message sent (fields are filled in before Awake when an asset is loaded).</summary>
        internal static ScriptableObject CreateRaw(Type type)
        {
            try
            {
                return (ScriptableObject)Activator.CreateInstance(type, true);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                throw e.InnerException;
            }
        }

        internal static void SendCreateMessages(ScriptableObject so)
        {
            MessageInfo info = MessageInfo.Get(so.GetType());
            Engine.Call(info.Awake, so);
            if (!so.m_Destroyed && !so.m_EnabledState)
            {
                so.m_EnabledState = true;
                Engine.Call(info.OnEnable, so);
            }
        }
    }
}
