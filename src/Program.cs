using Torveto;
using UIKit;

internal class Program {
    private static void Main(string[] args) => UIApplication.Main(args, null, typeof(AppDelegate));
}
