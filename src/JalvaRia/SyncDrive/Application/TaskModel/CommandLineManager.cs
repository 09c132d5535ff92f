using System;
using System.Collections.Generic;
using System.Linq;

using JalvaRia.Common;
using JalvaRia.Common.Localisation;
using System.IO;

namespace JalvaRia.SyncDrive.Application.TaskModel {
    public class CommandLineManager : IFeatureManager, IDisposable {
        #region Dependencies Declarations
        private const uint DevModeEvent = 1;
        private const uint ConfigFileEvent = 2;
        private const uint OpCoEvent = 3;
        private const uint OtherArgEvent = 4;

        private IObserver<IFeatureEvent> _observer = null;
        
        public bool DevelopmentMode { get; private set; }
        public string OpCo { get; private set; }
        public string Config { get; private set; }
        public string[] Args { get; set; }
        /// <summary>The arguments that are neither options nor option values: files to copy.</summary>
        public string[] Files { get; private set; }
        public bool PostLogInProcessing { get; set; }
        #endregion

        #region IFeatureManager Members

        public string Title {
            get { return "CommandLineManager"; }
        }

        public void Initialize(IObservable<IFeatureEvent> observable, IObserver<IFeatureEvent> observer) {
            _observer = observer;
        }

        #endregion

        #region IDisposable Members

        public void Dispose() { }

        #endregion

        public void StatusQuery(TextWriter writer) {
            writer.WriteLine(Title);
            writer.WriteLine("List of Arguments:");
            foreach (String s in Args ?? new string[0])
                writer.WriteLine(s);

            writer.WriteLine("DevelopmentMode = " + DevelopmentMode.ToString());
            writer.WriteLine("OpCo = " + (OpCo == null ? "<NULL>" : OpCo));
            writer.WriteLine("Config = " + (Config == null ? "<NULL>" : Config));
        }

        /// <summary>
        /// Flags may start with / or - and are case-insensitive. The next argument is the value:
        /// "-config X" sets Config to "X" and "-opco X" sets OpCo to "x".
        /// </summary>
        public void ParseCommandLine(string[] Args) {

            bool checkForConfig = false;    // The next command line parameter is the config file
            bool checkForOpco = false;      // The next command line parameter is the opco

            // File paths among them are copied to the drive once signed in.
            this.Args = Args;
            PostLogInProcessing = true;
            List<string> files = new List<string>();

            foreach (String arg in Args) {
                Log.LogDebug2("Command line parameter: " + arg);
                // Every / and - is removed and the text is lowercased, so "/OPCO" and "-opco" are
                // one flag and an OpCo value gets the same cleanup; a config path is kept as given.
                string canonicalizedFlag = arg.Replace("/", "").Replace("-", "").Trim().ToLower();
                switch (canonicalizedFlag) {
                    case "development": DevelopmentMode = true; break;
                    case "config": checkForConfig = true; checkForOpco = false; break;
                    case "opco": checkForConfig = false; checkForOpco = true; break;
                    default:
                        // An argument after config or opco is used as its value; any other
                        // argument is a file.
                        if (checkForConfig) {
                            checkForConfig = false;
                            Config = arg;
                        } else {
                            if (checkForOpco) {
                                checkForOpco = false;
                                OpCo = canonicalizedFlag;
                            } else {
                                files.Add(arg);
                            }
                        }

                        break;
                }
            }
            // The translator option (its identifier, a language and the language file) comes first.
            Files = files.Skip(Args.Length >= 3 && Args[0] == StringTable._LanguageIdentifier ? 3 : 0).ToArray();
        }

        /// <summary>
        /// Runs the dropped-file arguments only once after sign-in; Args is then null, and
        /// StatusQuery lists no arguments.
        /// </summary>
        public void ProcessCommandLinePostLogin() {
            if (PostLogInProcessing) {
                ApplicationUtilities.DragAndDropFiles(Args);
                PostLogInProcessing = false;
                Args = null;
            }
        }           
    }
}
