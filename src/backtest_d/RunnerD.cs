/*
 * Loads a strategy assembly named on the command line and runs the first CATSStrategy subclass in
 * it as a back test. Main parses key=value arguments into a dictionary, and checkArgs requires a
 * dll entry and fills in the run settings. Main then types those settings, creates the strategy by
 * reflection and calls run_bt.
 */
using System;
using System.Reflection;
using CATSBTCSharp;

namespace CATSBTCSharpRunner
{
    class RunnerD
    {
        private static System.Collections.Generic.Dictionary<string, string> commandLineArgsParse(string[] args)
        {
            // Returns null only when there are no arguments at all.
            if (args.Length == 0) {
                return null;
            }

            var argsDict = new System.Collections.Generic.Dictionary<string, string>();

            for (int i = 0; i < args.Length; i++ ) {
                var keyvalue = args[i].Split('=');
                
                // Only tokens with exactly one '=' are kept, so the program path and values
                // containing '=' are skipped.
                if (keyvalue.Length == 2) {

                    // A leading "--" is stripped only from keys longer than two characters, so
                    // "--dll=a.dll" gives key "dll".
                    if (keyvalue[0].Length > 2) {
                        if (keyvalue[0].StartsWith("--")) {
                            keyvalue[0] = keyvalue[0].Substring( keyvalue[0].IndexOf("--")+2 );
                        }
                    }

                    // Add throws if a key repeats.
                    argsDict.Add(keyvalue[0], keyvalue[1]);
                }
            }

            return argsDict;
        }

        private static int checkArgs(System.Collections.Generic.Dictionary<string, string> argsDict)
        {
            if (!argsDict.ContainsKey("dll")) {
                System.Console.WriteLine("args has no dll info. Exit.");
                return -1;
            }

            var instid = System.DateTime.Now.ToString("yyyyMMdd_HHmmssfff");
            
            // These settings are assigned unconditionally, replacing any same-named command-line
            // values; the timestamp id also names the log file.
            argsDict["instid"] = instid;

            argsDict["logfilename"] = "./log/" + instid + ".log";

            argsDict["cfgfilepath"] = ".";

            argsDict["reqport"] = "21000";

            argsDict["subport"] = "22000";

            argsDict["isrealtrading"] = "0";

            argsDict["needaieval"] = "0";

            argsDict["isdebug"] = "1";

            return 0;
        }
        static void Main(string[] args)
        {
            // The full command line's first element is the program path.
            args = System.Environment.GetCommandLineArgs();

            var argsDict = commandLineArgsParse(args);

            var checkret = checkArgs(argsDict);
            if (checkret != 0) {
                System.Console.WriteLine("args check failed. Exit.");
                return;
            }

            var dllpath = argsDict["dll"];

            bool isDebug = (argsDict["isdebug"]=="1")?true:false;
            bool isRealTrading = (argsDict["isrealtrading"]=="1")?true:false;
            bool needAIEval = (argsDict["needaieval"]=="1")?true:false;

            int reqport = 21000;
            // A failed parse sets the out value to 0, replacing the default.
            int.TryParse(argsDict["reqport"], out reqport);

            int subport = 22000;
            int.TryParse(argsDict["subport"], out subport);

            Assembly dll = Assembly.LoadFile( System.IO.Path.GetFullPath(dllpath) );
            Type[] types = dll.GetTypes();
            bool psFound = false;
            foreach (Type onetype in types)
            {
                // Only the first matching type in GetTypes order runs; break skips the rest.
                if ( onetype.IsSubclassOf(typeof(CATSStrategy)) ) {
                    psFound = true;
                    System.Console.WriteLine("Back Test Strategy: " + onetype.Name);
                    var strategy = Activator.CreateInstance(onetype);
                    (strategy as CATSStrategy).run_bt("<RUN_BT_KEY>", argsDict["instid"], argsDict["logfilename"], argsDict["cfgfilepath"], isDebug, reqport, subport, isRealTrading, needAIEval);
                    break;
                }
            }

            if (!psFound) {
                System.Console.WriteLine("No Strategy Found in selected dll, Exit!");
            }
        }
    }
}
