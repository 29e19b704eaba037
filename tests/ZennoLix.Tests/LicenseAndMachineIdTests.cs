/*
 * Tests LicenseService.Verify and MachineId lookup. LicenseService receives the dialog as a type
 * and creates its own instance. ScriptedDialog therefore talks to the tests through static fields:
 * Answer is the COA typed at the first prompt, and Prompts records each prompt shown. A second
 * prompt throws OperationCanceledException, which ends Verify. The theory cases lock Prompts so
 * that they cannot interleave on those statics.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Xunit;
using ZennoLix.Panda;

namespace ZennoLix.Tests
{
    public class LicenseAndMachineIdTests
    {
        /// <summary>
        /// Answers the first prompt with the COA a test sets and stops Verify at the second one.
        /// </summary>
        public class ScriptedDialog : ILicenseDialog
        {
            public static string Answer;
            public static readonly List<string> Prompts = new List<string>();

            public string Coa { get; set; }

            private bool Prompt(string name)
            {
                Prompts.Add(name);
                if (Prompts.Count > 1) { throw new OperationCanceledException(name); }
                Coa = Answer;
                return true;
            }

            public bool ShowEnterCoa() { return Prompt("enter"); }
            public bool ShowEnterCoaWithServerError() { return Prompt("server"); }
            public bool ShowEnterCoaWithCoaInvalidError() { return Prompt("invalid"); }
            public bool ShowEnterCoaWithCoaRegisteredError() { return Prompt("registered"); }
            public void ShowConnecting() { Prompts.Add("connecting"); }
            public void Close() { }
        }

        [Fact]
        public void VerifyWithoutServerPassesAtOnce()
        {
            // With no server URI, Verify succeeds at once.
            var service = new LicenseService(typeof(ScriptedDialog), "P1", null, new DirectoryInfo(Path.GetTempPath()));
            Assert.True(service.Verify());
        }

        [Theory]
        [InlineData("ABC-123")]              // not 16 characters of the COA alphabet
        [InlineData("1234-5678-9ABC-DEFG")]  // well formed, but its check characters don't add up
        public void AWrongCoaBringsBackTheInvalidCoaPrompt(string coa)
        {
            string folder = Path.Combine(Path.GetTempPath(), "licence-" + Guid.NewGuid().ToString("N"));
            lock (ScriptedDialog.Prompts)
            {
                ScriptedDialog.Prompts.Clear();
                ScriptedDialog.Answer = coa;
                // The server URI is never reached in these cases. The COA is rejected locally
                // before any connecting prompt, which is why Prompts holds only "enter" and
                // "invalid".
                var service = new LicenseService(typeof(ScriptedDialog), "P1", new Uri("http://127.0.0.1:9/"), new DirectoryInfo(folder));
                Assert.Throws<OperationCanceledException>(() => service.Verify());
                Assert.Equal(new[] { "enter", "invalid" }, ScriptedDialog.Prompts);
                // A rejected COA leaves no license file in the folder.
                Assert.False(File.Exists(Path.Combine(folder, "license.xml")));
            }
        }

        [Fact]
        public void MachineIdReadsTheWindowsIdFromTheRegistry()
        {
            const string keyPath = "SOFTWARE\\Microsoft\\Cryptography";
            var guid = Guid.NewGuid();
            // Writing under HKLM needs an elevated process. The value is written as the Windows
            // machine id that MachineId reads.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyPath))
            {
                key.SetValue("MachineGuid", guid.ToString());
            }
            try
            {
                MachineId id = MachineId.GetInstance(MachineIdType.Windows);
                Assert.Equal(guid.ToString(), id.Id);
                Assert.Equal(MachineIdType.Windows, id.Type);
                // Without an argument, GetInstance picks the Windows id while the value exists.
                Assert.Equal(MachineIdType.Windows, MachineId.GetInstance().Type);
                Assert.Null(MachineId.GetInstance(MachineIdType.Unknown));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(keyPath);
            }
            // Once the key is gone, asking for the Windows id gives null instead of throwing.
            Assert.Null(MachineId.GetInstance(MachineIdType.Windows));
        }
    }
}
