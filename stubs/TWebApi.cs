// Stand-in for the maker's TWebApi library (not published): the members this project calls.
using System;

namespace TWebApi
{
    public static class TService
    {
        public static void log(string text) => Console.Error.WriteLine(DateTime.Now.ToString("s") + " " + text);
    }
}
