// Stand-in for Xamarin.Mac's System.nint, CoreGraphics, ObjCRuntime and Security: plain C# for Mono, not the real framework.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Foundation;

namespace System
{
    /// <summary>
    /// Always a 64-bit long with no arithmetic or ordering operators, unlike Xamarin.Mac's
    /// pointer-sized nint.
    /// </summary>
    public struct nint : IEquatable<nint>
    {
        readonly long v;
        public nint(long value) { v = value; }
        public static implicit operator nint(int value) => new nint(value);
        public static explicit operator int(nint value) => (int)value.v;
        public static implicit operator IntPtr(nint value) => new IntPtr(value.v);
        public static bool operator ==(nint a, nint b) => a.v == b.v;
        public static bool operator !=(nint a, nint b) => a.v != b.v;
        public bool Equals(nint other) => v == other.v;
        public override bool Equals(object obj) => obj is nint n && n.v == v;
        public override int GetHashCode() => v.GetHashCode();
        public override string ToString() => v.ToString();
    }
}

namespace CoreGraphics
{
    public struct CGPoint
    {
        public double X, Y;
        public CGPoint(double x, double y) { X = x; Y = y; }
    }

    public struct CGSize
    {
        public double Width, Height;
        public CGSize(double width, double height) { Width = width; Height = height; }
    }

    public struct CGRect
    {
        public CGPoint Location;
        public CGSize Size;
    }
}

namespace ObjCRuntime
{
    public class Selector
    {
        public Selector(string name) { Name = name; }
        public string Name { get; }
    }

    public static class Runtime
    {
        // ネイティブの代替(libFoundation.so)が返す C 文字列(UTF-8)を NSString に包む
        public static T GetNSObject<T>(IntPtr ptr) where T : NSObject
        {
            // Reads the pointer as a NUL-terminated UTF-8 string, unlike Xamarin.Mac, which
            // returns the managed wrapper of an Objective-C object; the cast fails unless T is
            // NSString or a base of it.
            if (ptr == IntPtr.Zero) return null;
            var bytes = new List<byte>();
            for (int i = 0; Marshal.ReadByte(ptr, i) != 0; i++) bytes.Add(Marshal.ReadByte(ptr, i));
            return (T)(NSObject)new NSString(Encoding.UTF8.GetString(bytes.ToArray()));
        }
    }
}

namespace Security
{
    public enum AuthorizationFlags { Defaults = 0 }

    public enum AuthorizationStatus { Success = 0, ToolExecuteFailure = -60031 }

    // パスワード入力の代わり: 常に許可し、このプロセスの終了後にランチャーが起動するよう
    // STUB_LAUNCH_QUEUE のファイルへ「パス、引数」を1行ずつ書く
    public class Authorization : IDisposable
    {
        public static Authorization Create(AuthorizationFlags flags) => new Authorization();

        public int ExecuteWithPrivileges(string pathToTool, AuthorizationFlags flags, string[] args)
        {
            if (access(pathToTool, 1) != 0) return (int)AuthorizationStatus.ToolExecuteFailure;
            string queue = Environment.GetEnvironmentVariable("STUB_LAUNCH_QUEUE");
            if (!string.IsNullOrEmpty(queue))
                File.WriteAllText(queue, pathToTool + "\n" + string.Concat(Array.ConvertAll(args, a => a + "\n")));
            return (int)AuthorizationStatus.Success;
        }

        public void Dispose() { }

        [DllImport("libc")]
        static extern int access(string path, int mode);
    }
}
