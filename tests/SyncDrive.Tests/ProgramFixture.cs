using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using CloudService;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Application.TaskModel;
using JalvaRia.SyncDrive.Domain.DomainModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.Logging;
using Microsoft.Win32;
using Xunit;

namespace SyncDrive.Tests
{
    /// <summary>
    /// The program as a user starts it: the stand-in cloud service, then Exec.Initialize and
    /// Exec.Activate signed in as alice. Started once for the tests of the "Program" collection.
    /// </summary>
    public class ProgramFixture : IDisposable, IObserver<IFeatureEvent>
    {
        public const string RegistryKey = @"HKEY_CURRENT_USER\Software\JalvaRia\SyncDriveDebug";

        public CloudServer Server { get; private set; }
        public CloudServerOptions ServerOptions { get; private set; }
        public RemoteClient Remote { get; private set; }
        public bool Activated { get; private set; }

        /// <summary>
        /// Whether the vault was connected at each "connected" the program announced since its
        /// start (the event Program.OnConnectionRestored answers; the fixture observes the event
        /// stream from where Program subscribes its observers).
        /// </summary>
        public readonly List<bool> VaultAtConnected = new List<bool>();

        /// <summary>
        /// The drive as the program addresses it (the drive link in the working folder).
        /// </summary>
        public string Drive { get; private set; }

        public ProgramFixture()
        {
            TestEnvironment.Init();
            CloudServerOptions options = new CloudServerOptions();
            options.StoreDirectory = Path.Combine(TestEnvironment.Root, "store");
            options.Users.Add(new System.Collections.Generic.KeyValuePair<string, string>("alice", "secret"));
            options.Log = TextWriter.Null;
            ServerOptions = options;
            Server = new CloudServer(options);
            Server.Start();

            Registry.CurrentUser.DeleteSubKeyTree(@"Software\JalvaRia\SyncDriveDebug", false);
            Registry.SetValue(RegistryKey, "SNCConfigHost", Server.BaseUrl);
            Registry.SetValue(RegistryKey, "PollInterval", 1);
            Registry.SetValue(RegistryKey, "LogToPipe", 0);

            string workingFolder = Path.Combine(TestEnvironment.Root, "cwd");
            Directory.CreateDirectory(workingFolder);
            Directory.SetCurrentDirectory(workingFolder);

            Exec.Initialize(new string[0], new DefaultLogging(PathManager.GetLogPath()), "SyncDrive", "1.0.0.0");
            Exec.Subscribe(this);
            Exec.LockEventStream();
            Activated = Exec.Activate(new Credentials("alice", "secret"));
            Drive = Path.Combine(workingFolder, DomainDriveLetter() + ":");
            Remote = new RemoteClient(Server.BaseUrl, "alice", "secret");
        }

        private static char DomainDriveLetter()
        {
            return JalvaRia.SyncDrive.Domain.DomainModel.DomainDirector.MappedDriveManager.DriveLetter;
        }

        /// <summary>
        /// Waits until the condition holds (the program works on its own threads).
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int seconds = 30)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                if (condition())
                    return true;
                Thread.Sleep(200);
            }
            return condition();
        }

        public void Dispose()
        {
            Server.Stop();
        }

        public void OnNext(IFeatureEvent value)
        {
            NetworkAccessManager.CommsChangedFeatureEvent comms = value as NetworkAccessManager.CommsChangedFeatureEvent;
            if (comms != null && comms.Connected)
                VaultAtConnected.Add(DomainDirector.ProviderManager.Vault != null);
        }

        public void OnError(Exception error)
        {
        }

        public void OnCompleted()
        {
        }

        /// <summary>
        /// Signs in with a fixed user name and password, as the login form would.
        /// </summary>
        public class Credentials : ICredentialsProvider
        {
            private readonly string _password;

            public Credentials(string username, string password)
            {
                Username = username;
                _password = password;
            }

            public bool Cancelled { get; private set; }
            public bool IsLoggedIn { get; private set; }
            public string Username { get; private set; }

            public void GetCredentials(string username)
            {
                IsLoggedIn = ApplicationDirector.AuthManager.Authenticate(Username, _password) == LoginStates.Authenticated;
                Cancelled = !IsLoggedIn;
            }
        }
    }

    [CollectionDefinition("Program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture>
    {
    }
}
