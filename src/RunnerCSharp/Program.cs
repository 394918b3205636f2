/*
 * Runs a backtest by loading a strategy assembly named on the command line. Arguments of the form
 * key=value or --key=value become a dictionary, and checkArgs then verifies the required keys and
 * fills defaults for the optional ones. Main reads flags and ports from that dictionary, loads the
 * DLL, and runs the first CATSStrategy subclass it finds.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace CATSBTCSharpRunner
{
    class Runner
    {
        private static Dictionary<string, string> commandLineArgsParse(string[] args)
        {
            if (args.Length == 0) return null;

            Dictionary<string, string> argsDict = new Dictionary<string, string>();

            for (int i = 0; i < args.Length; i++)
            {
                // Only tokens that split into exactly two parts are kept, so tokens without '='
                // (such as the executable path) or with more than one '=' are dropped.
                string[] values = args[i].Split(new char[] {'='});
                if (values.Length == 2)
                {
                    // A leading "--" is stripped only when the key is longer than two characters,
                    // e.g. "--dll=a.dll" gives key "dll"; keys without the prefix are kept as
                    // written.
                    if (values[0].Length > 2)
                    {
                        if (values[0].StartsWith("--"))
                        {
                            values[0] = values[0].Substring(values[0].IndexOf("--") + 2);
                        }
                    }

                    // A repeated key makes Add throw an ArgumentException.
                    argsDict.Add(values[0], values[1]);
                }
            }

            return argsDict;
        }

        /// <summary>
        /// Returns -1 if dll, instid, logfilename or cfgfilepath is missing. Otherwise it writes
        /// defaults for absent optional keys into the same dictionary, so Main can index them
        /// directly.
        /// </summary>
        private static int checkArgs(Dictionary<string, string> argsDict)
        {
            if (!argsDict.ContainsKey("dll"))
            {
                Console.WriteLine("args has no dll info. Exit.");
                return -1;
            }

            if (!argsDict.ContainsKey("instid"))
            {
                Console.WriteLine("args has no instance_id info. Exit.");
                return -1;
            }

            if (!argsDict.ContainsKey("logfilename"))
            {
                Console.WriteLine("args has no log_file_name info. Exit.");
                return -1;
            }

            if (!argsDict.ContainsKey("cfgfilepath"))
            {
                Console.WriteLine("args has no cfg_file_path info. Exit.");
                return -1;
            }

            if (!argsDict.ContainsKey("isdebug"))
            {
                argsDict["isdebug"] = "0";
            }

            if (!argsDict.ContainsKey("reqport"))
            {
                argsDict["reqport"] = "21000";
            }

            if (!argsDict.ContainsKey("subport"))
            {
                argsDict["subport"] = "22000";
            }

            if (!argsDict.ContainsKey("isrealtrading"))
            {
                argsDict["isrealtrading"] = "0";
            }

            if (!argsDict.ContainsKey("needaieval"))
            {
                argsDict["needaieval"] = "0";
            }
            

            return 0;
        }

        static void Main(string[] args)
        {
            args = Environment.GetCommandLineArgs();

            Dictionary<string, string> argsDict = commandLineArgsParse(args);
            int checkRlt = checkArgs(argsDict);
            if (checkRlt != 0)
            {
                Console.WriteLine("args check failed. Exit.");
                return;
            }

            string dll_file_path = argsDict["dll"];
            // Flags are true only for the exact string "1"; values such as "true" count as false.
            bool isDbg = argsDict["isdebug"] == "1";
            bool isRealT = argsDict["isrealtrading"] == "1";
            bool needAiEval = argsDict["needaieval"] == "1";
            int reqPort = 21000, subPort = 22000;
            // If parsing fails, TryParse sets the port to 0, not the initial default, so
            // reqport=abc gives reqPort 0.
            Int32.TryParse(argsDict["reqport"], out reqPort);
            Int32.TryParse(argsDict["subport"], out subPort);

            Assembly assembly = Assembly.LoadFile(System.IO.Path.GetFullPath(dll_file_path));
            Type[] types = assembly.GetTypes();
            bool hasStrategyToRun = false;

            foreach (Type type in types)
            {
                // IsSubclassOf excludes CATSStrategy itself. The type is created through its
                // parameterless constructor, and the break means only the first matching type is
                // run.
                if (type.IsSubclassOf(typeof(CATSBTCSharp.CATSStrategy)))
                {
                    hasStrategyToRun = true;
                    Console.WriteLine("Back Test Strategy: " + type.Name);

                    object instance = Activator.CreateInstance(type);

                    checkRlt = ((CATSBTCSharp.CATSStrategy)instance).run_bt("YOUR_RUN_KEY", argsDict["instid"],
                        argsDict["logfilename"], argsDict["cfgfilepath"], isDbg, reqPort, subPort, isRealT, needAiEval);

                    break;
                }
            }

            if (!hasStrategyToRun)
            {
                Console.WriteLine("No Strategy Found in selected dll, Exit!");
            }

        }
    }
}
