using System;

// ZG and LG (and DbConfig.QQ) stand for strings and numbers the source keeps hidden: they answer
// a marker naming the entry, never the hidden value.
namespace A
{
    public static class ZG { public static string S(int n) => "ZG.S(" + n + ")"; }

    public static class LG { public static int S(int n) => throw new InvalidOperationException("Hidden number " + n + " is not available."); }
}
