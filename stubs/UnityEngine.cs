// Stand-in for the Unity engine: only what the plug-in and the host's part call.
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour
    {
        /// <summary>Calls the named method of this object, public or not, as the engine sends Awake, Start and OnDestroy.</summary>
        public void SendMessage(string methodName)
        {
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(this, null);
        }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max)
        {
            return value < min ? min : value > max ? max : value;
        }

        public static float Abs(float f)
        {
            return System.Math.Abs(f);
        }
    }
}
