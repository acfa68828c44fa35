// Stands in for Mono.Android's Java.Lang, Java.IO, Java.Util and Java.Net bindings.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Android.Runtime;

namespace Java.Lang
{
    /// <summary>
    /// Java objects have no JNI side in this stub: Handle is always zero and disposing does nothing
    /// unless a subclass overrides it.
    /// </summary>
    public class Object : IDisposable, IJavaObject
    {
        public Object() { }
        public Object(IntPtr handle, JniHandleOwnership transfer) { }
        public IntPtr Handle => IntPtr.Zero;
        public void Dispose() { Dispose(true); }
        protected virtual void Dispose(bool disposing) { }
    }

    public interface IRunnable
    {
        void Run();
    }

    public class Runnable : Object, IRunnable
    {
        readonly Action action;
        public Runnable(Action action) { this.action = action; }
        public void Run() { action(); }
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path) { AbsolutePath = System.IO.Path.GetFullPath(path); }
        public File(string parent, string child) : this(System.IO.Path.Combine(parent, child)) { }
        public string AbsolutePath { get; }
        /// <summary>
        /// This returns whether a file existed before the delete. A directory gives false and is
        /// left in place, while Java's delete also removes an empty directory.
        /// </summary>
        public bool Delete() {
            bool existed = System.IO.File.Exists(AbsolutePath);
            System.IO.File.Delete(AbsolutePath);
            return existed;
        }
        public override string ToString() => AbsolutePath;
    }
}

namespace Java.Util
{
    public interface IEnumeration
    {
        bool HasMoreElements { get; }
        Java.Lang.Object NextElement();
    }

    class Enumeration : Java.Lang.Object, IEnumeration
    {
        readonly Queue<Java.Lang.Object> items;
        public Enumeration(IEnumerable<Java.Lang.Object> items) { this.items = new Queue<Java.Lang.Object>(items); }
        public bool HasMoreElements => items.Count > 0;
        public Java.Lang.Object NextElement() => items.Dequeue();
    }
}

namespace Java.Net
{
    // This machine's interfaces, through System.Net.NetworkInformation.
    public class NetworkInterface : Java.Lang.Object
    {
        readonly System.Net.NetworkInformation.NetworkInterface nif;
        NetworkInterface(System.Net.NetworkInformation.NetworkInterface nif) { this.nif = nif; }

        public static Java.Util.IEnumeration NetworkInterfaces =>
            new Java.Util.Enumeration(System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().Select(n => new NetworkInterface(n)));

        public string Name => nif.Name;

        public Java.Util.IEnumeration InetAddresses =>
            new Java.Util.Enumeration(nif.GetIPProperties().UnicastAddresses.Select(a => a.Address.AddressFamily == AddressFamily.InterNetwork
                ? (InetAddress)new Inet4Address(a.Address) : new Inet6Address(a.Address)));
    }

    public class InetAddress : Java.Lang.Object
    {
        readonly System.Net.IPAddress address;
        internal InetAddress(System.Net.IPAddress address) { this.address = address; }
        public string HostAddress => address.ToString();
    }

    public sealed class Inet4Address : InetAddress { internal Inet4Address(System.Net.IPAddress a) : base(a) { } }
    public sealed class Inet6Address : InetAddress { internal Inet6Address(System.Net.IPAddress a) : base(a) { } }
}
