/*
 * Points the care adapters at the server URL through the environment before any of them runs. It
 * then chains super login, a lookup of the account by name in the super's account list, and a user
 * token issued by the super. Only a failed super login or a missing account ends the program with
 * exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZennoLix.Weblib.ZennoLixCare;
using ZennoLix.Weblib.ZennoLixCare.v1;

namespace CareExample
{
    // Usage: CareExample.exe serverUrl superName superSecret accountName
    // Gets a user token for the account from the care service at serverUrl and prints its virtual devices.
    internal static class Program
    {
        private static int Main(string[] args)
        {
            Environment.SetEnvironmentVariable(ZennoLixCareConstants.SERVER_SETTING, args[0]);
            var super = CreateSuperTokenV1Adapter.Send(args[1], args[2]);
            if (!super.IsSuccess) { Console.WriteLine("Super login failed: " + super.StatusCode); return 1; }
            string superToken = super.Data.data.token;

            var account = ListAccountByAppV1Adapter.Send(superToken).Data.data.FirstOrDefault(a => a.accountName == args[3]);
            if (account == null) { Console.WriteLine("No account " + args[3]); return 1; }
            string userToken = CreateUserTokenBySuperV1Adapter.Send(account.accountID, account.accountName, superToken).Data.data.token;
            Console.WriteLine("User token for " + account.accountName + " (" + account.accountID + ")");

            // The detail names ask for just these properties; each device's virtualDeviceDetail
            // then prints as name=value pairs.
            var devices = ListVirtualDevicesV1Adapter.Send(new List<string> { "modelName", "firmwareVersion", "online" }, userToken).Data.data;
            foreach (var device in devices)
            {
                Console.WriteLine(device.virtualDeviceID + "  " + device.virtualDeviceName + "  owner " + device.virtualDeviceOwnerAccountName + "  " +
                    string.Join(", ", device.virtualDeviceDetail.Select(d => d.Key + "=" + d.Value)));
            }
            return 0;
        }
    }
}
