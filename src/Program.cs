/*
 * Entry point that parses the command line into one shared SpiderSync instance and then calls its
 * Run. Argument errors print their message followed by the help text. Any other exception, such as
 * a bad number in Int16.Parse or an option missing its value, prints only its message.
 */
using System;
using System.Reflection;
using System.Collections.Generic;

namespace SpiderSync
{
    class Program
    {

        static readonly SpiderSync _spiderSync = new SpiderSync();

        static void Main(string[] args)
        {

            try
            {
                parseCommandLine(args);
                _spiderSync.Run();
            }
            catch (ArgumentException e)
            {
                // An ArgumentException with an empty message prints nothing and skips the help.
                if (e.Message.Length > 0) {
                    Output.Write(e.Message + "\r\n", MessageType.error);
                    ShowHelp();
                }
            }
            catch (Exception e)
            {
                Output.Write(e.Message, MessageType.error);
            }
        }

        private static void parseCommandLine(string[] args)
        {
            List<string> excludeTemp = new List<string>();

            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].StartsWith("/") || args[i].StartsWith("-"))
                {
                    switch (args[i].ToLower())
                    {
                        case "-d":
                        case "/d":
                            // ++i consumes the following argument as the value, so the loop does
                            // not treat it as an option; Int16.Parse limits it to at most 32767.
                            _spiderSync.Delay = Int16.Parse(args[++i]);
                            break;

                        case "-r":
                        case "/r":
                            _spiderSync.Retries = Int16.Parse(args[++i]);
                            break;

                        case "-v":
                        case "/v":
                            _spiderSync.Verbose = true;
                            // Both flags are set: SpiderSync uses its own to choose item lines
                            // over the spinner, and Output uses its own to print info and warning
                            // text.
                            Output.Verbose = true;
                            break;
                        case "--skip-initial-sync":
                        case "/skip-initial-sync":
                        case "-s":
                        case "/s":
                            _spiderSync.SkipInitialSync = true;
                            break;

                        case "--exclude":
                        case "/exclude":

                            // The pattern is consumed even when blank, but only non-blank patterns
                            // are kept.
                            if (!string.IsNullOrWhiteSpace(args[++i]))
                            {
                                excludeTemp.Add(args[i]);
                            }

                            break;


                        case "-?":
                        case "/?":
                            ShowHelp();
                            // Exits the process before Run, so no sync happens.
                            Environment.Exit(0);
                            break;

                        default:
                            throw new ArgumentException("Invalid command line argument: " + args[i]);

                    }
                    
                }

                else if (_spiderSync.SourceDir == null && _spiderSync.DestinationDir == null)
                {
                    // The first bare argument is the source and the one after it the destination,
                    // and both are consumed here; any later bare argument fails the null check and
                    // is rejected.
                    _spiderSync.SourceDir = args[i++];
                    if (i < args.Length)
                    {
                        _spiderSync.DestinationDir = args[i];
                    }
                }
               
                else
                {
                    throw new ArgumentException("Invalid command line argument: " + args[i]);
                }
            }

            // Both statics receive the same list, even when it is empty, which SyncDirectories
            // needs because it reads Count without a null check.
            SpiderSync.excludePatterns = excludeTemp;
            FilesystemUtils.excludePatterns = excludeTemp;
        }

        private static void ShowHelp()
        {
            const string help = @"SpiderSync version {0}

Usage: {1} [/d DELAY] [/r RETRIES] [/v] [/skip-initial-sync|/s] [[/exclude PATTERN1] [/exclude PATT?RN2*]...] [/?] [SOURCE] [DESTINATION]
Options:
	/d  Minimal delay between the change operation in milliseconds
	/r  Max sync operation retry count
	/v  Verbose mode (show operation data instead of progress indicator)
	/skip-initial-sync /s  Skips initial synchronization
	/exclude Exclude wildcard pattern: Can be specified multiple times
	/?  Show this help
Arguments:
	[SOURCE]    Source directory
	[DESTINATION]   Destination directory
            ";
            // {0} takes the assembly version and {1} the executable path from the process
            // arguments.
            Output.Write(String.Format(help, Assembly.GetExecutingAssembly().GetName().Version,
            Environment.GetCommandLineArgs()[0]), MessageType.message);
        }
    }
}
