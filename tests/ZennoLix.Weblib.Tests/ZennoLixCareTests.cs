/*
 * Sends each v1 care adapter to the local care server and checks the replies against that server's
 * data: tokens, accounts, security data, virtual devices, licences, tasks and error statuses. The
 * constructor reads Care.Server so the server is running and the environment points the adapters
 * at it. Each reply carries StatusCode and IsSuccess for the HTTP result and Data.data for the
 * payload. Care.Server.Tasks exposes what the server stored, so the task tests check both the
 * reply and the request that reached the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Xunit;
using ZennoLix.Weblib.ZennoLixCare;
using ZennoLix.Weblib.ZennoLixCare.v1;

namespace ZennoLix.Weblib.Tests
{
    public class ZennoLixCareTests
    {
        public ZennoLixCareTests()
        {
            Assert.NotNull(Care.Server);
        }

        [Fact]
        public void TokensForSupersApplicationsAndUsers()
        {
            // The super token is needed by the by-super and account-list calls.
            var super = CreateSuperTokenV1Adapter.Send("root", "root-secret");
            Assert.Equal(HttpStatusCode.OK, super.StatusCode);
            Assert.Equal("super-1", super.Data.data.superID);
            string superToken = super.Data.data.token;

            // An application token comes either with no credentials or through a super token; both
            // carry the "application-" prefix and the IADEACARE application ID.
            Assert.StartsWith("application-", CreateApplicationTokenV1Adapter.Send().Data.data.token);
            var byApp = CreateApplicationTokenBySuperV1Adapter.Send(superToken).Data.data;
            Assert.Equal(ZennoLixCareConstantsV1.IADEACARE_APPLICATION_ID, byApp.applicationID);
            Assert.StartsWith("application-", byApp.applicationToken);

            var user = CreateUserTokenV1Adapter.Send("shop", "shop-pass").Data.data;
            Assert.Equal("acc-1", user.accountID);
            Assert.Equal(ZennoLixCareConstantsV1.IADEACARE_APPLICATION_ID, user.applicationID);
            Assert.StartsWith("user-", user.token);
            // A user token by super takes account ID, account name and the super token.
            var userBySuper = CreateUserTokenBySuperV1Adapter.Send("acc-2", "cafe", superToken).Data.data;
            Assert.Equal("user-2", userBySuper.userID);
            Assert.StartsWith("user-", userBySuper.token);
        }

        [Fact]
        public void AccountsAndSecurityData()
        {
            var accounts = ListAccountByAppV1Adapter.Send(Care.SuperToken()).Data.data;
            // Listing accounts takes a super token; names come back in the server's stored order.
            Assert.Equal(new[] { "shop", "cafe" }, accounts.Select(a => a.accountName));

            string token = Care.UserToken();
            // The value is stored for the token's account: reading it with a token for another
            // account gives 404.
            Assert.Equal("wifi-key-42", SetSecurityDataV1Adapter.Send("wifi", "wifi-key-42", token).Data.data);
            Assert.Equal("wifi-key-42", CreateSecurityDataV1Adapter.Send("wifi", token).Data.data);
            Assert.Equal(HttpStatusCode.NotFound, CreateSecurityDataV1Adapter.Send("wifi", Care.UserToken("cafe", "cafe-pass")).StatusCode);
        }

        [Fact]
        public void VirtualDevicesHeartbeatAndSettings()
        {
            string token = Care.UserToken();
            // Only the requested detail keys come back in virtualDeviceDetail.
            var devices = ListVirtualDevicesV1Adapter.Send(new List<string> { "modelName", "online" }, token).Data.data;
            var lobby = devices.Single();
            Assert.Equal("vd-1", lobby.virtualDeviceID);
            Assert.Equal("shop", lobby.virtualDeviceOwnerAccountName);
            Assert.Equal(new[] { "modelName", "online" }, lobby.virtualDeviceDetail.Keys.OrderBy(k => k));
            Assert.Equal("SP-1080", lobby.virtualDeviceDetail["modelName"]);
            // A null key list is accepted; the cafe account owns two devices.
            Assert.Equal(2, ListVirtualDevicesV1Adapter.Send(null, Care.UserToken("cafe", "cafe-pass")).Data.data.Count);

            var heartbeat = GetHeartbeatV1Adapter.Send("vd-1", "pair-1", token);
            Assert.True(heartbeat.IsSuccess);
            Assert.Equal("last heartbeat 2026-12-14 08:00:00", heartbeat.Data.message);

            var settings = GetCurrentSettingsV1Adapter.Send("vd-1", "pair-1", token).Data.data.settings;
            Assert.Equal("http://cms.example/start.smil", settings.Single(s => s.name == "content.serverUrl").value);
        }

        [Fact]
        public void LicencesByAssigneeAndOwner()
        {
            string token = Care.UserToken();
            // Licences fetched by assigned device; the combination-result properties pick single
            // categories out of the licenses dictionary.
            var byDevice = GetLicenseByAssigneeV1Adapter.Send(new List<LicenseAssigneeInfoV1> { new LicenseAssigneeInfoV1 { virtualDeviceID = "vd-1" } }, token).Data.data.Single();
            Assert.Equal("vd-1", byDevice.assignee.virtualDeviceID);
            Assert.Equal(new[] { "vip" }, byDevice.ZennoLixCareLicenseCombinationResult.currentActivated);
            Assert.Equal(365u, byDevice.ZennoLixCareLicenseCombinationResult.detail["vip"].licenseKeyList[0].licenseKeyDurationInDay);
            Assert.Equal("2027-06-30", byDevice.CloudLicenseCombinationResult.expireDate);

            var byOwner = GetLicenseByOwnerV1Adapter.Send(new List<LicenseOwnerInfoV1> { new LicenseOwnerInfoV1 { accountID = "acc-1" } }, token).Data.data.Single();
            Assert.Equal("acc-1", byOwner.owner.accountID);
            // The licenses dictionary is keyed by category constants such as the cloud-update one.
            Assert.False(byOwner.licenses[LicenseV1Constants.LicenseCategory_cloudUpdate].isExpired);
        }

        [Fact]
        public void LicenceCategoryGettersAreNullWithoutThatCategory()
        {
            // With licenses null or empty, both category getters return null instead of throwing.
            var none = new GetLicenseByAssigneeV1Adapter.GetLicenseByAssigneeV1RxData();
            Assert.Null(none.CloudLicenseCombinationResult);
            none.licenses = new Dictionary<string, LicenseCategoryCombinationResultV1>();
            Assert.Null(none.ZennoLixCareLicenseCombinationResult);
        }

        [Fact]
        public void TasksGiveBackTheirIds()
        {
            // One second of slack allows for rounding between the test's clock and the server's
            // issue timestamp.
            DateTime before = DateTime.UtcNow.AddSeconds(-1);
            // expiredStartTimestamp counts seconds from the Unix epoch: 86400 is one day, so the
            // reply gives a time one day after the epoch.
            var task = SetTaskV1Adapter.Send("vd-1", "pair-1", Care.UserToken(), TaskActionID.GetScreenshotLong, retryTimes: 2, resourceData: "full", expiredStartTimestamp: 86400).Data.data;
            Assert.StartsWith("task-", task.taskID);
            Assert.Equal("full", task.taskResourceData);
            Assert.InRange(task.issueDateTime.ToUniversalTime(), before, DateTime.UtcNow);
            Assert.Equal(new DateTime(1970, 1, 2), task.expiredStartDateTime);
            // GetScreenshotLong is sent as the "screenshot.long" action, checked on the task the
            // server stored.
            Assert.Equal("ZennoLixCare.screenshot.long", (string)Care.Server.Tasks.Single(t => (string)t["taskID"] == task.taskID)["taskAction"]);

            string appToken = CreateApplicationTokenV1Adapter.Send().Data.data.token;
            // SetVirtualDeviceTask takes an application token, and taskParams adds entries to the
            // stored task body.
            var reply = SetVirtualDeviceTaskAdapter.SetVirtualDeviceTask(appToken, "vd-2", TaskActionID.ChangeConfiguration,
                taskParams: new Dictionary<string, object> { { "retryTimes", 9 }, { "configuration", "night" } });
            string taskID = reply.Data.data.taskID;
            Assert.StartsWith("task-", taskID);
            var stored = Care.Server.Tasks.Single(t => (string)t["taskID"] == taskID);
            Assert.Equal("ZennoLixCare.task.setConfiguration", (string)stored["actionID"]);
            // The stored retryTimes is 0 although taskParams gave 9, while configuration passes
            // through unchanged.
            Assert.Equal(0, (int)stored["retryTimes"]);
            Assert.Equal("night", (string)stored["configuration"]);
        }

        [Fact]
        public void RefusedArgumentsCredentialsTokensAndErrorStatuses()
        {
            // An empty password or a null device ID throws ArgumentNullException; an action ID
            // outside the enum throws NotImplementedException.
            Assert.Throws<ArgumentNullException>(() => CreateSuperTokenV1Adapter.Send("root", ""));
            Assert.Throws<ArgumentNullException>(() => SetVirtualDeviceTaskAdapter.SetVirtualDeviceTask("token", null, TaskActionID.UpdateCloudContent));
            Assert.Throws<NotImplementedException>(() => SetTaskV1Adapter.Send("vd-1", "pair-1", "token", (TaskActionID)99));

            // A wrong password gives HTTP 401, code 401 in the body and no data, not an exception.
            var wrongPassword = CreateUserTokenV1Adapter.Send("shop", "guess");
            Assert.Equal(HttpStatusCode.Unauthorized, wrongPassword.StatusCode);
            Assert.Equal(401, wrongPassword.Data.code);
            Assert.Null(wrongPassword.Data.data);

            // A user token is not enough to list accounts, and a token the server never issued is
            // refused.
            Assert.Equal(HttpStatusCode.Unauthorized, ListAccountByAppV1Adapter.Send(Care.UserToken()).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, GetCurrentSettingsV1Adapter.Send("vd-1", "pair-1", "user-forged").StatusCode);
            // An unknown device and pairing give 404, and IsSuccess is false.
            var missing = GetCurrentSettingsV1Adapter.Send("vd-9", "pair-9", Care.UserToken());
            Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
            Assert.False(missing.IsSuccess);
        }
    }
}
