/*
 * Pairs this machine with a recording server from the console. DoRegistration first lets ParseArgs
 * fill the static connection fields from key=value arguments. It then prompts for any value still
 * missing, using GetPassword for masked entry. It logs on through RestConnector, registers the
 * machine, stores the pairing data through RuntimeObjects and prints it. Each path through
 * DoRegistration ends in Environment.Exit, with its own code per failure.
 */
using System.Text;
using Horizon.Recording.Common.Types;
using Horizon.Recording.xAgent.Common.Helpers;
using Horizon.Recording.xAgent.Common.Runtime;
using Horizon.Recording.xAgent.Common.Types;
using Horizon.Recording.xAgent.Worker.localize;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;

namespace Horizon.Recording.xAgent.Worker
{
    internal class Registration
    {

        /// <summary>
        /// Shared state written by ParseArgs and read by DoRegistration; an empty string means "not
        /// given" and triggers a prompt later.
        /// </summary>
        public static string ConnectionURL = "";
        public static string ConnectionUserName = "";
        public static string ConnectionPassword = "";
        public static string ConnectionThumbPrint = "";
        /// <summary>
        /// IsTemplate holds the answer; templateValuePassed records whether -template carried a
        /// recognised value, so the prompt can be skipped.
        /// </summary>
        public static bool IsTemplate = false;
        public static bool templateValuePassed = false;

        /// <summary>
        /// Reads keys without echo until Enter and shows one asterisk per accepted character.
        /// Backspace drops the last character and erases its asterisk with "\b \b": back, overwrite
        /// with a space, back again. Keys whose KeyChar is 0, such as arrow or function keys, are
        /// ignored, and pressing Enter at once returns an empty string.
        /// </summary>
        private string GetPassword()
        {
            StringBuilder sb = new StringBuilder();
            while (true)
            {
                var cki = Console.ReadKey(true);

                if (cki.Key == System.ConsoleKey.Enter) break;

                if (cki.Key == System.ConsoleKey.Backspace)
                {
                    if (sb.Length > 0)
                    {
                        sb.Remove(sb.Length - 1, 1);
                        Console.Write("\b \b");
                    }
                }
                else if (cki.KeyChar != 0)
                {
                    sb.Append(cki.KeyChar);
                    Console.Write("*");
                }
            }
            return sb.ToString();
        }

        internal void ParseArgs(string[] args)
        {
            foreach (string arg in args)
            {
                // The lowercased form is used only for bare flags and for reporting; the switch
                // matches the key in its original case, so "-URL=x" falls to the default branch.
                var largs = arg.ToLower();

                string[] parts = arg.Split("=", 2);

                if (parts.Length == 2)
                {
                    string keyName = parts[0];
                    string keyVal = parts[1];

                    switch (keyName)
                    {
                        case "-url":
                            try
                            {
                                // Constructing a Uri validates the value; a malformed URL throws,
                                // and the process exits with -1 before any later argument is
                                // handled.
                                var theUri = new System.Uri(keyVal);
                                Console.WriteLine(string.Format(Strings.UrlFeedback, keyVal));
                                ConnectionURL = keyVal;
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine(string.Format(Strings.UrlParseException, keyVal, ex.ToString()));
                                Environment.Exit(-1);
                            }
                            break;
                        case "-username":
                            Console.WriteLine(string.Format(Strings.UsernameFeedback, keyVal));
                            ConnectionUserName = keyVal;
                            break;
                        case "-password":
                            Console.WriteLine(Strings.PasswordFeedback);
                            ConnectionPassword = keyVal;
                            break;
                        case "-template":
                            // Only "true" or "false", in any case, are recognised; any other value
                            // leaves templateValuePassed false, so DoRegistration still asks.
                            if (keyVal.ToLower() == "true")
                            {
                                templateValuePassed = true;
                                IsTemplate = true;
                            }
                            else
                            {
                                if (keyVal.ToLower() == "false")
                                {
                                    templateValuePassed = true;
                                    IsTemplate = false;
                                }
                            }
                            break;
                        case "-thumbprint":
                            // Separators are stripped, so "AB:CD EF" is stored as "ABCDEF".
                            keyVal = keyVal.Replace(":", string.Empty).Replace(" ", string.Empty);
                            Console.WriteLine(string.Format(Strings.ThumbprintFeedback, keyVal));
                            ConnectionThumbPrint = keyVal;
                            break;
                        default:
                            Console.WriteLine(string.Format(Strings.UnexpectedArg, largs));
                            break;
                    }
                }
                else
                {
                    // A bare "-register" and a bare "-thumbprint" are accepted silently; a prefix
                    // variant such as "-registerNow" gets the warning below, but registration
                    // still goes on.
                    if (largs == "-register")
                    {
                        continue;
                    }
                    if (largs == "-thumbprint")
                    {
                        continue;
                    }
                    Console.WriteLine(string.Format(Strings.UnexpectedArg, largs));
                }


            }
        }

        private static string CaptureInput(string description)
        {
            Console.Write(description);
            return Console.ReadLine();
        }

        internal void DoRegistration(String[] args)
        {
            ParseArgs(args);

            // The certificate handler and the optional thumbprint are set before any request, so
            // the logon below already uses them.
            Horizon.Recording.xAgent.Common.Helpers.HTTPHelpers.InvalidCertificateHandler();

            if (!string.IsNullOrEmpty(ConnectionThumbPrint))
            {
                Horizon.Recording.xAgent.Common.Helpers.HTTPHelpers.TrustedThumbPrint = ConnectionThumbPrint;
            }

            if (string.IsNullOrEmpty(ConnectionURL))
            {
                // A prompted URL does not get the Uri check that -url gets.
                ConnectionURL = CaptureInput(string.Format(Strings.URLPrompt, "'https://recording.domain.local:9443'"));
            }

            if (!templateValuePassed)
            {
                var res = CaptureInput(Strings.IsTemplatePrompt);
                // Any answer starting with 'y' or 'Y' means template; anything else, an empty line
                // included, means not a template.
                if (res.ToLower().StartsWith('y'))
                {
                    IsTemplate = true;
                }
                else
                {
                    IsTemplate = false;
                }
            }



            if (string.IsNullOrEmpty(ConnectionUserName))
            {
                ConnectionUserName = CaptureInput(Strings.UserNamePrompt);
            }

            if (string.IsNullOrEmpty(ConnectionPassword))
            {
                Console.Write(Strings.PasswordPrompt);
                ConnectionPassword = GetPassword();
                Console.WriteLine();
                // An empty typed password ends the process here with -3, before the general check
                // below.
                if (string.IsNullOrEmpty(ConnectionPassword))
                {
                    Console.WriteLine(Strings.ErrNoPassword);
                    Environment.Exit(-3);
                }
            }

            // Catches values the prompts left empty, such as a blank URL or username, and exits
            // with -100.
            if (string.IsNullOrEmpty(ConnectionUserName) || string.IsNullOrEmpty(ConnectionPassword) || string.IsNullOrEmpty(ConnectionURL))
            {
                Console.WriteLine(Strings.ErrMissingParameters);
                Environment.Exit(-100);
            }

            RestConnector rc = new RestConnector(ConnectionURL);

            try
            {
                var userToken = rc.Logon(new LoginViewModel() { username = ConnectionUserName, password = ConnectionPassword });
                // A null token means logon failed; any thumbprints in
                // HTTPHelpers.UnTrustedThumbPrints are listed comma-separated after the message.
                if (userToken == null)
                {
                    Console.WriteLine(Strings.ErrAuthFailed);
                    if (HTTPHelpers.UnTrustedThumbPrints.Count > 0)
                    {
                        Console.WriteLine(Strings.ErrUntrusted, string.Join(",", HTTPHelpers.UnTrustedThumbPrints.ToArray()));
                    }
                    Environment.Exit(-4);
                }
                else
                {
                    var registeredMachine = rc.RegisterMachineWithServer(IsTemplate, userToken);

                    if (registeredMachine == null)
                    {
                        // This failure goes only to the NLog log, not the console, before the exit
                        // with -5.
                        NLog.LogManager.GetCurrentClassLogger().Error(Strings.ErrRegFailure);
                        Environment.Exit(-5);
                    }
                    else
                    {
                        Console.WriteLine(Strings.SavePairing);

                        SystemPairingData pairingData = new SystemPairingData();
                        pairingData.ConnectionURI = ConnectionURL;
                        pairingData.MachineInfo = registeredMachine;
                        pairingData.ThumbPrint = ConnectionThumbPrint;

                        // UpdatePairingData is called before SecureData, and the JSON printed
                        // below is serialized after SecureData has run.
                        RuntimeObjects.UpdatePairingData(pairingData);

                        pairingData.SecureData();

                        Console.WriteLine(Strings.NewPairing, JsonConvert.SerializeObject(pairingData, Newtonsoft.Json.Formatting.None));

                        Environment.Exit(0);
                    }
                }
            }
            catch (Exception ex)
            {
                
                // Exceptions from logon, registration or saving end here with -6; the other codes
                // are -1 bad -url, -3 empty password, -100 missing values, -4 logon failure, -5
                // registration failure and 0 success.
                Console.WriteLine(Strings.ErrPairFailed, ex.ToString());
                Environment.Exit(-6);
            }
        }
    }
}
