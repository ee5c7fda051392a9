// Starts the WorkflowMax API replacement: WfmApi.exe port token [call limit]
using System;
using System.Threading;

namespace WfmApi
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: WfmApi.exe port token [call limit]");
                Environment.Exit(2);
            }
            var server = new WfmApiServer(int.Parse(args[0]), args[1], args.Length > 2 ? int.Parse(args[2]) : int.MaxValue);
            server.Start();
            Console.WriteLine("WorkflowMax API replacement listening on " + server.BaseUrl);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
