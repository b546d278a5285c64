/*
 * Opens the archive rule, clean-up rule, cleaned-file list and data-change list forms through the
 * test host and checks what they save as user parameters, what BackupDataHelper reads back and
 * which controls they enable or lock. Saved rules are read from the user parameter stored under
 * user 16394, whichever user saved them, and Saved reads that JSON directly. The cloud test sets
 * host configuration before opening the form.
 */
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Apm.App.Core.BackUpData;
using Kingdee.BOS.Host;
using Kingdee.BOS.ServiceHelper;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Apm.Tests
{
    /// <summary>The archive and clean-up rules, the backup file list and the list that opens the compare form.</summary>
    public class DataLogRulesTests
    {
        /// <summary>
        /// Loads the saved JSON for user 16394 regardless of the current user and returns null when
        /// nothing is stored, which the space-in-path test relies on.
        /// </summary>
        private static JObject Saved(FormRuntime host, string key)
        {
            var text = UserParamterServiceHelper.Load(host.Context, key, 16394, null);
            return text == null ? null : JObject.Parse(text);
        }

        [Fact]
        public void BackRuleIsSavedForTheAdministratorAndReadBackByEveryone()
        {
            var host = TestHost.Start();
            // Before any save the archive rule is off.
            Assert.False(BackupDataHelper.GetBackupRuleSetting(host.Context).EnableBackToTable);
            // The rule is edited as user 100, yet the saved parameter is found under user 16394
            // and read back by BackupDataHelper.
            host.User(100);
            host.Open("BOS_DataLogBackRule");
            // A new rule opens with FBackByCount checked.
            Assert.Equal(true, host.Current.Model.GetValue("FBackByCount"));
            host.Set("FEnableBackToTable", "true");
            host.Set("FBackToTableType", "1");
            host.Set("FBackWhenExceedCount", "50");
            host.Set("FBackWhenExceedDays", "90");
            // OK saves and closes the form, so Current is null and a save log line is written.
            host.Click("FOK");
            Assert.Null(host.Current);
            Assert.Contains("[BOS_DataLogBackRule] log BOS_DataLogBackRule 保存: 保存业务数据日志规则成功，已经设置为日志归档。", host.Lines);

            var saved = Saved(host, "BOS_APMDataLogBackRuleUserKey");
            // Exactly these four keys are saved, in this order.
            Assert.Equal(new[] { "EnableBackToTable", "BackToTableType", "BackWhenExceedCount", "BackWhenExceedDays" }, saved.Properties().Select(p => p.Name));
            var rule = BackupDataHelper.GetBackupRuleSetting(host.Context);
            Assert.True(rule.EnableBackToTable);
            Assert.Equal(1, rule.BackToTableType);
            Assert.Equal(50, rule.BackWhenExceedCount);
            Assert.Equal(90, rule.BackWhenExceedDays);

            host.User(16394);
            host.Open("BOS_DataLogBackRule");
            // Reopened as user 16394, the saved type 1 shows as by days instead of by count, with
            // the 90 days loaded.
            Assert.Equal(false, host.Current.Model.GetValue("FBackByCount"));
            Assert.Equal(true, host.Current.Model.GetValue("FBackByDays"));
            Assert.Equal(90, host.Current.Model.GetValue("FBackWhenExceedDays"));
        }

        [Fact]
        public void BackRuleKeepsTheDefaultOfAKeyNotSaved()
        {
            var host = TestHost.Start();
            // The stored JSON lacks BackToTableType, which reads back as 0, while the two saved
            // keys are applied.
            UserParamterServiceHelper.Save(host.Context, "BOS_APMDataLogBackRuleUserKey", 16394, "{\"EnableBackToTable\":true,\"BackWhenExceedDays\":30}");
            var rule = BackupDataHelper.GetBackupRuleSetting(host.Context);
            Assert.True(rule.EnableBackToTable);
            Assert.Equal(0, rule.BackToTableType);
            Assert.Equal(30, rule.BackWhenExceedDays);
        }

        [Fact]
        public void ClearRuleOpensWithDefaultsAndSavesTheSixKeys()
        {
            var host = TestHost.Start();
            host.Open("BOS_DataLogClearRule");
            // The defaults are 10 for FLogCleanDay and 3 for FRemainLogMonths.
            Assert.Equal(10, host.Current.Model.GetValue("FLogCleanDay"));
            Assert.Equal(3, host.Current.Model.GetValue("FRemainLogMonths"));
            host.Set("FEnabled", "true");
            host.Set("FBackToWebServer", "true");
            host.Set("FServerPath", @"d:\logs\back");
            host.Set("FRemainLogMonths", "6");
            host.Click("FOK");
            Assert.Null(host.Current);
            Assert.Contains("[BOS_DataLogClearRule] log BOS_DataLogClearRule 保存: 保存业务数据日志规则成功，已经设置为日志清理。", host.Lines);
            var saved = Saved(host, "BOS_APMDataLogClearRuleUserKey");
            // Six keys are saved, with the path exactly as typed.
            Assert.Equal(6, saved.Count);
            Assert.Equal(@"d:\logs\back", (string)saved["ServerPath"]);

            host.Open("BOS_DataLogClearRule");
            Assert.Equal(6, host.Current.Model.GetValue("FRemainLogMonths"));
            Assert.Equal(true, host.Current.Model.GetValue("FBackToWebServer"));
        }

        [Fact]
        public void ClearRuleKeepsOneTargetAndUnlocksThePathOnlyForTheWebServer()
        {
            var host = TestHost.Start();
            host.Open("BOS_DataLogClearRule");
            host.Set("FBackToWebServer", "true");
            Assert.Equal("[BOS_DataLogClearRule] control FServerPath enabled=True", host.Lines.Last(l => l.Contains("FServerPath enabled")));
            // The two targets exclude each other: choosing the file server clears the web server
            // and locks the path, and choosing the web server again clears the file server.
            host.Set("FBackToFileServer", "true");
            Assert.Equal(false, host.Current.Model.GetValue("FBackToWebServer"));
            Assert.Equal("[BOS_DataLogClearRule] control FServerPath enabled=False", host.Lines.Last(l => l.Contains("FServerPath enabled")));
            host.Set("FBackToWebServer", "true");
            Assert.Equal(false, host.Current.Model.GetValue("FBackToFileServer"));
        }

        [Fact]
        public void ClearRuleRefusesAWebServerPathWithASpace()
        {
            var host = TestHost.Start();
            host.Open("BOS_DataLogClearRule");
            host.Set("FBackToWebServer", "true");
            // The path contains a space; the error leaves the form open and nothing is saved.
            host.Set("FServerPath", @"d:\my logs");
            host.Click("FOK");
            Assert.Equal("[BOS_DataLogClearRule] error: 文件路径不正确（路径名称只能是字母和数字组成），请重新输入！", host.Lines.Last());
            Assert.Equal("BOS_DataLogClearRule", host.Current.FormId);
            Assert.Null(Saved(host, "BOS_APMDataLogClearRuleUserKey"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ClearRuleInThePublicCloudIsLockedOnTheFileServer(bool managementSite)
        {
            var host = TestHost.Start();
            // With public cloud set, both targets are locked and the file server is forced on,
            // whether IsManagementSite is true or false.
            host.Config("IsPublicCloud", "true");
            host.Config("IsManagementSite", managementSite.ToString());
            host.Open("BOS_DataLogClearRule");
            Assert.Contains("[BOS_DataLogClearRule] control FBackToWebServer enabled=False", host.Lines);
            Assert.Contains("[BOS_DataLogClearRule] control FBackToFileServer enabled=False", host.Lines);
            Assert.Equal("[BOS_DataLogClearRule] control FServerPath enabled=False", host.Lines.Last(l => l.Contains("FServerPath enabled")));
            Assert.Equal(true, host.Current.Model.GetValue("FBackToFileServer"));
            Assert.Equal(false, host.Current.Model.GetValue("FBackToWebServer"));
        }

        [Fact]
        public void FileListShowsWhereEachFileIsAndDownloadsOnlyFromTheFileServer()
        {
            var host = TestHost.Start();
            // FSTORAGEAREA '0' is shown as the file server and '1' as the application server; only
            // f1 has a file id.
            host.RunSql("INSERT INTO T_APM_DATALOGCLEAN (FID, FFILEID, FFILENAME, FSTORAGEAREA) VALUES ('f1', 'a7c3e9', 'a.zip', '0'), ('f2', NULL, 'b.zip', '1')");
            host.Open("BOS_DataLogCleanFile", null, true);
            Assert.Contains(host.Lines, l => l.StartsWith("[BOS_DataLogCleanFile] row 0: FFileName=a.zip, FStorageArea=文件服务器"));
            Assert.Contains(host.Lines, l => l.StartsWith("[BOS_DataLogCleanFile] row 1: FFileName=b.zip, FStorageArea=应用服务器"));

            // Download needs exactly one selected row: no selection and two rows both give the
            // same notice.
            host.Bar("tbDownLoad");
            Assert.Equal("[BOS_DataLogCleanFile] message(Notice): 请选择一行需要下载的文件。", host.Lines.Last());
            host.Select(0, 1);
            host.Bar("tbDownLoad");
            Assert.Equal("[BOS_DataLogCleanFile] message(Notice): 请选择一行需要下载的文件。", host.Lines.Last());
            host.Select(0);
            host.Bar("tbDownLoad");
            // The file-server row opens a window with a URL-encoded download address carrying its
            // file id; the application-server row only gets a notice.
            Assert.Equal("[BOS_DataLogCleanFile] action openUrlWindow: [{\"url\":\"http%3a%2f%2f127.0.0.1%3a8080%2fsite%2fFileServer%2fDownload%3ffileId%3da7c3e9\",\"title\":\"文件下载\"}]", host.Lines.Last());
            host.Select(1);
            host.Bar("tbDownLoad");
            Assert.Equal("[BOS_DataLogCleanFile] message(Notice): 请到服务器上下载文件", host.Lines.Last());
        }

        [Fact]
        public void DataChangedModelListOpensTheCompareFormInTheCurrentForm()
        {
            var host = TestHost.Start();
            // Opened as a list; the toolbar button shows PAEZ_DataCompare in the current form,
            // which then becomes Current.
            host.Open("PAEZ_DataChangedModel", null, true);
            host.Bar("tbnDataCompare");
            Assert.Contains("[PAEZ_DataChangedModel] show PAEZ_DataCompare InCurrentForm", host.Lines);
            Assert.Equal("PAEZ_DataCompare", host.Current.FormId);
        }
    }
}
