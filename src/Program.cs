using System.Runtime.CompilerServices;
using Torveto;
using UIKit;

internal class Program {
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Main(string[] args) => UIApplication.Main(args, null, typeof(AppDelegate));
}
