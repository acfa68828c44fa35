// Stands in for Mono.Android's Android.Runtime, Android.Util and Android.OS.Environment.
using System;
using System.Collections.Generic;

namespace Android.Runtime
{
    /// <summary>
    /// JavaCast is a plain C# cast in this stub, UpdateIdValues does nothing, the display always
    /// reports density 1, and external storage always reads as mounted.
    /// </summary>
    public interface IJavaObject : IDisposable
    {
        IntPtr Handle { get; }
    }

    public enum JniHandleOwnership { DoNotTransfer = 0, TransferLocalRef = 1, TransferGlobalRef = 2 }

    public static class Extensions
    {
        public static T JavaCast<T>(this IJavaObject instance) where T : class, IJavaObject => (T)instance;
    }

    public static class ResourceIdManager
    {
        public static void UpdateIdValues() { }
    }
}

namespace Android.Util
{
    public interface IAttributeSet
    {
        int AttributeCount { get; }
        bool GetAttributeBooleanValue(int index, bool defaultValue);
        int GetAttributeIntValue(int index, int defaultValue);
    }

    // Logcat: each line goes to standard error and is kept (the last 500) for tests to read.
    public static class Log
    {
        public static readonly List<string> Recent = new List<string>();

        static int Write(char level, string tag, string msg) {
            string line = level + "/" + tag + ": " + msg;
            lock (Recent) {
                Recent.Add(line);
                if (Recent.Count > 500)
                    Recent.RemoveAt(0);
            }
            Console.Error.WriteLine(line);
            return 0;
        }

        public static int Debug(string tag, string msg) => Write('D', tag, msg);
        public static int Info(string tag, string msg) => Write('I', tag, msg);
    }

    public class DisplayMetrics
    {
        public int WidthPixels => Android.Views.Display.Size.X;
        public int HeightPixels => Android.Views.Display.Size.Y;
        public float Density => 1f;
    }
}

namespace Android.OS
{
    public interface IBinder { }

    public static class Environment
    {
        public const string MediaMounted = "mounted";
        public static string ExternalStorageState => MediaMounted;
    }
}
