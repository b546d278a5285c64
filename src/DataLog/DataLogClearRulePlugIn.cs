/*
 * Edits the rules for cleaning up business data logs and backing them up, and keeps them as one
 * JSON user parameter saved under the administrator ID. OnInitialize loads and parses that
 * parameter into the setting object. AfterBindData copies the setting into the form fields, locks
 * the storage choice on public cloud and then sets the control states. DataChanged and
 * SetControlStatus keep the web server and file server options from both being on. Pressing OK
 * copies the fields back into the setting, checks the path, saves JSON with the same keys, writes
 * a log entry and closes the form.
 */
using Kingdee.BOS;
using Kingdee.BOS.Apm;
using Kingdee.BOS.Apm.DataChange;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Log;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.JSON;
using Kingdee.BOS.MC.ServiceHelper;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
using System.Data;
using System.Linq.Expressions;
using System.Text.RegularExpressions;

namespace Kingdee.BOS.Apm.Business.DataLog
{
	/// <summary>
	/// 业务数据日志清理规则
	/// </summary>
	[HotUpdate]
	public class DataLogClearRulePlugIn : AbstractDynamicFormPlugIn
	{
		/// <summary>
		/// Accepts a drive letter and a colon, then zero or more runs of word characters each led
		/// by a backslash, then an optional trailing backslash. With IgnoreCase, "d:\Logs\Back" and
		/// "D:\" match, but "D:\My Logs" fails because of the space.
		/// </summary>
		private const string pathPattern = @"^[a-z]\:(\\[\w]+)*\\?$";

		/// <summary>
		/// 设置
		/// </summary>
		protected DataLogClearRuleSet setting;

		/// <summary>
		/// 公有云标志
		/// </summary>
		protected bool isPublicCloud;

		/// <summary>
		/// 业务数据日志清理规则的标志
		/// </summary>
		protected virtual string DataLogClearRuleUserKey
		{
			get
			{
				// Because the property is virtual, a derived form can override it to read and save
				// its rules under a different parameter key.
				return "BOS_APMDataLogClearRuleUserKey";
			}
		}

		public override void OnInitialize(InitializeEventArgs e)
		{
			setting = new DataLogClearRuleSet();
			// The parameter is read under the administrator's ID, not the current user's, so every
			// user shares one rule set; ButtonClick saves with the same key and ID.
			string userParamter = UserParamterServiceHelper.Load(Context, DataLogClearRuleUserKey, FormConst.AdministratorID, "");
			if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(userParamter))
			{
				// Only these two values get defaults here; the flags stay false and ServerPath
				// stays null.
				setting.LogCleanDay = 10;
				setting.RemainLogMonths = 3;
				return;
			}
			
			// Each key is applied only if it is present, so a saved parameter that lacks a key
			// leaves that property at its type default. A missing LogCleanDay, for example,
			// becomes 0, not 10, because the early defaults apply only when nothing is saved at
			// all.
			var settingJson = KDObjectConverter.DeserializeObject<JSONObject>(userParamter);
			if (settingJson != null)
			{
				if (settingJson.ContainsKey("Enabled"))
				{
					// A null Enabled value gives false; any other value goes through bool.Parse on
					// its string form.
					setting.EnableFileBack = settingJson["Enabled"] != null && bool.Parse(settingJson["Enabled"].ToString());
				}
				if (settingJson.ContainsKey("BackToWebServer"))
				{
					setting.BackToWebServer = Convert.ToBoolean(settingJson["BackToWebServer"]);
				}
				if (settingJson.ContainsKey("BackToFileServer"))
				{
					setting.BackToFileServer = Convert.ToBoolean(settingJson["BackToFileServer"]);
				}
				if (settingJson.ContainsKey("ServerPath"))
				{
					setting.ServerPath = Convert.ToString(settingJson["ServerPath"]);
				}
				if (settingJson.ContainsKey("RemainLogMonths"))
				{
					setting.RemainLogMonths = Convert.ToInt32(settingJson["RemainLogMonths"]);
				}
				if (settingJson.ContainsKey("LogCleanDay"))
				{
					setting.LogCleanDay = Convert.ToInt32(settingJson["LogCleanDay"]);
				}
			}
		}

		/// <summary>
		/// 公有云标志
		/// </summary>
		public void IsPublic()
		{
			// The management site answers the question locally; any other site calls the
			// management site's service at the URL set in its configuration.
			if (KDConfiguration.Current.IsManagementSite)
			{
				isPublicCloud = ProductModelManagerHelper.IsPublicCloud(Context);
			}
			else
			{
				Kingdee.BOS.MC.ServiceFacade.KDServiceClient.ProductModelManagerProxy serviceClient = new Kingdee.BOS.MC.ServiceFacade.KDServiceClient.ProductModelManagerProxy();
				serviceClient.HostURL = KDConfiguration.Current.ManagementSiteUrl;
				isPublicCloud = serviceClient.IsPublicCloud(Context);
			}
		}

		public override void AfterBindData(EventArgs e)
		{
			// Public cloud status must be known before the block below, which overrides the loaded
			// storage values.
			IsPublic();
			// 写回数据
			if (setting != null)
			{
				View.Model.SetValue("FEnabled", setting.EnableFileBack);
				View.Model.SetValue("FBackToWebServer", setting.BackToWebServer);
				View.Model.SetValue("FBackToFileServer", setting.BackToFileServer);
				View.Model.SetValue("FServerPath", setting.ServerPath);
				View.Model.SetValue("FRemainLogMonths", setting.RemainLogMonths);
				View.Model.SetValue("FLogCleanDay", setting.LogCleanDay);
				// 更新界面
				View.UpdateView("FEnabled");
				View.UpdateView("FBackToWebServer");
				View.UpdateView("FBackToFileServer");
				View.UpdateView("FServerPath");
				View.UpdateView("FRemainLogMonths");
				View.UpdateView("FLogCleanDay");
			}
			// 公有云下默认文件服务器，且无法更改
			if (isPublicCloud)
			{
				// This runs after the saved values are written, so on public cloud it forces file
				// server storage, clears web server storage and disables the three storage
				// controls, whatever was saved.
				View.GetControl("FBackToWebServer").Enabled = false;
				View.GetControl("FBackToFileServer").Enabled = false;
				View.GetControl("FServerPath").Enabled = false;

				View.Model.SetValue("FBackToWebServer", false);
				View.Model.SetValue("FBackToFileServer", true);

				View.UpdateView("FEnabled");
				View.UpdateView("FBackToWebServer");
				View.UpdateView("FBackToFileServer");
				View.UpdateView("FServerPath");
			}
			// Runs last so that the path control's state follows the final flags; on public cloud
			// the file server flag is true, so the path stays disabled.
			SetControlStatus();
		}

		/// <summary>
		/// 控制服务器路径控件可用性
		/// </summary>
		/// <param name="e"></param>
		public override void DataChanged(DataChangedEventArgs e)
		{
			// Switching one option on clears the other, but switching one off leaves the other
			// alone, so both can end up off.
			if (StringUtils.EqualsIgnoreCase(e.Key, "FBackToWebServer"))
			{
				// 如果选择web服务器选项，将文件服务置为false
				if (Convert.ToBoolean(e.NewValue))
				{
					View.Model.SetValue("FBackToFileServer", false);
				}
			}
			else if (StringUtils.EqualsIgnoreCase(e.Key, "FBackToFileServer"))
			{
				// 如果选择文件服务器的选项，将web服务器置为false
				if (Convert.ToBoolean(e.NewValue))
				{
					View.Model.SetValue("FBackToWebServer", false);
				}
			}
			SetControlStatus();
		}

		/// <summary>
		/// 设置是否可录入
		/// </summary>
		private void SetControlStatus()
		{
			// Reads the form model rather than the setting, so unsaved edits count.
			bool isWeb = Convert.ToBoolean(this.Model.GetValue("FBackToWebServer"));
			bool isFS = Convert.ToBoolean(this.Model.GetValue("FBackToFileServer"));

			// If both flags are true, the web server wins: the path is enabled and the file server
			// flag is cleared. If neither is true, the path control keeps whatever enabled state
			// it had.
			if (isWeb)
			{
				View.GetControl("FServerPath").Enabled = true;
				View.Model.SetValue("FBackToFileServer", false);

			}
			else if (isFS)
			{
				View.GetControl("FServerPath").Enabled = false;
				View.Model.SetValue("FBackToWebServer", false);
			}
			View.UpdateView("FBackToWebServer");
			View.UpdateView("FBackToFileServer");
			View.UpdateView("FServerPath");
		}

		private Regex pathRegex = new Regex(pathPattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);

		private bool Validate()
		{
			// The path is checked only for web server storage; with file server storage any path
			// is accepted.
			if (setting.BackToWebServer)
			{
				if (!pathRegex.IsMatch(setting.ServerPath))
				{
					View.ShowErrMessage(ResManager.LoadKDString("文件路径不正确（路径名称只能是字母和数字组成），请重新输入！", "002014000004288", SubSystemType.BOS));
					return false;
				}
			}

			return true;
		}


		public override void ButtonClick(ButtonClickEventArgs e)
		{
			switch (e.Key)
			{
				case "FOK":
					{
						// 读取界面值
						setting.EnableFileBack = Convert.ToBoolean(View.Model.GetValue("FEnabled"));
						// The fields are copied into the setting before Validate, because Validate
						// reads the setting. If validation fails, the setting already holds the
						// edits and the form stays open.
						setting.BackToWebServer = Convert.ToBoolean(View.Model.GetValue("FBackToWebServer"));
						setting.BackToFileServer = Convert.ToBoolean(View.Model.GetValue("FBackToFileServer"));
						setting.ServerPath = Convert.ToString(View.Model.GetValue("FServerPath"));
						setting.RemainLogMonths = Convert.ToInt32(View.Model.GetValue("FRemainLogMonths"));
						setting.LogCleanDay = Convert.ToInt32(View.Model.GetValue("FLogCleanDay"));

						// 做校验
						if (!Validate()) return;

						// The keys must match the ones OnInitialize looks for, or the saved values
						// will not load back.
						JSONObject param = new JSONObject();
						param["Enabled"] = setting.EnableFileBack;
						param["BackToWebServer"] = setting.BackToWebServer;
						param["BackToFileServer"] = setting.BackToFileServer;
						param["ServerPath"] = setting.ServerPath;
						param["RemainLogMonths"] = setting.RemainLogMonths;
						param["LogCleanDay"] = setting.LogCleanDay;
						UserParamterServiceHelper.Save(Context, DataLogClearRuleUserKey, FormConst.AdministratorID, param.ToJSONString());
						// 记录日志
						View.Model.WriteLog(new LogObject()
						{
							Description = ResManager.LoadKDString("保存业务数据日志规则成功，已经设置为日志清理。", "0151515155395030041948", SubSystemType.APM),
							Environment = OperatingEnvironment.Client,
							ObjectTypeId = View.Model.BillBusinessInfo.GetForm().Id,
							OperateName = ResManager.LoadKDString("保存", "002011030004657", SubSystemType.BOS),
							SubSystemId = View.OpenParameter.SubSystemId
						});
						// The form closes only after the save and the log entry; FCANCEL closes it
						// without saving.
						View.Close();
					}
					break;
				case "FCANCEL":
					{
						// 直接关闭界面
						View.Close();
					}
					break;
				default:
					break;
			}
		}
	}
}
