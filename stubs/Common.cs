// Stand-in for the host platform: its context, settings, resources, utilities, JSON, files, log and the
// services that the example only prints (cache, schedule, logger).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Host;
using Newtonsoft.Json;

namespace Kingdee.BOS
{
    public enum ClientType { Silverlight = 1, WPF = 2, Html = 4, Mobile = 8 }

    public class Context
    {
        public string DBId { get; set; }
        public long UserId { get; set; }
        public string UserName { get; set; }
        public ClientType ClientType { get; set; }
        public string ConsolePageId { get; set; }

        /// <summary>The same session as another client type sees it.</summary>
        internal Context WithClientType(ClientType clientType)
        {
            var context = (Context)MemberwiseClone();
            context.ClientType = clientType;
            return context;
        }
    }

    public class KDException : Exception
    {
        /// <summary>
        /// The code argument is dropped, so only the message and inner exception reach the
        /// exception. The platform's KDException keeps this code; this stub does not.
        /// </summary>
        public KDException(string code, string message) : base(message) { }

        public KDException(string code, string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>Host settings; the example's config line sets them.</summary>
    public class KDConfiguration
    {
        public static KDConfiguration Current { get; set; } = new KDConfiguration();

        public int MaxDataLogMonitorCount { get; set; }
        public int MaxDataLogFieldCount { get; set; } = -1;
        public bool IsManagementSite { get; set; }
        public string ManagementSiteUrl { get; set; } = "http://127.0.0.1:8080/mc/";
        /// <summary>The management site's answer whether this site is in the public cloud.</summary>
        public bool IsPublicCloud { get; set; }
        /// <summary>The site's URL on this machine.</summary>
        public string SiteUrl { get; set; } = "http://127.0.0.1:8080/site/";
    }

    public class LocaleItem
    {
        public int Key { get; set; }
        public string Value { get; set; }
    }

    /// <summary>A multi-language text: its values by locale, serialized as [{"Key":2052,"Value":"…"}].</summary>
    public class LocaleValue : List<LocaleItem>
    {
        public LocaleValue() { }

        public LocaleValue(string text)
        {
            Add(new LocaleItem { Key = 2052, Value = text });
        }

        public override string ToString()
        {
            var item = this.FirstOrDefault(i => i.Key == 2052) ?? this.FirstOrDefault();
            return item == null ? "" : item.Value;
        }
    }
}

namespace Kingdee.BOS.Resource
{
    public enum SubSystemType { BOS = 1, PLATFORM = 2, BASE = 3, BD = 4, MC = 5, APM = 6 }

    public static class ResManager
    {
        /// <summary>
        /// Returns the text unchanged and ignores id, subSystem and args. The platform instead
        /// loads the text stored under id for the user's language.
        /// </summary>
        public static string LoadKDString(string text, string id, SubSystemType subSystem, params object[] args)
        {
            return text;
        }
    }
}

namespace Kingdee.BOS.Util
{
    [AttributeUsage(AttributeTargets.Class)]
    public class HotUpdateAttribute : Attribute { }

    public static class ObjectUtils
    {
        public static bool IsNullOrEmptyOrWhiteSpace(object value)
        {
            return value == null || value is DBNull || (value is string && string.IsNullOrWhiteSpace((string)value));
        }

        public static string GetString(object value)
        {
            return value == null ? "" : value.ToString();
        }

        public static object CreateCopy(object value)
        {
            return ((Appearance)value).Clone();
        }
    }

    public static class StringUtils
    {
        public static bool EqualsIgnoreCase(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    public static class UtilExtensions
    {
        public static bool IsNullOrEmptyOrWhiteSpace(this object value)
        {
            return ObjectUtils.IsNullOrEmptyOrWhiteSpace(value);
        }

        public static bool EqualsIgnoreCase(this string a, string b)
        {
            return StringUtils.EqualsIgnoreCase(a, b);
        }

        public static bool IsEmpty(this IEnumerable values)
        {
            return values == null || !values.GetEnumerator().MoveNext();
        }
    }

    public static class KDObjectConverter
    {
        public static T DeserializeObject<T>(string text)
        {
            return JsonConvert.DeserializeObject<T>(text);
        }
    }

    public static class JsonUtil
    {
        public static string Serialize(object value, bool indented)
        {
            return JsonConvert.SerializeObject(value, indented ? Formatting.Indented : Formatting.None);
        }
    }

    /// <summary>Physical paths under the output folder and server paths under the site's URL.</summary>
    public static class PathUtils
    {
        public static string GetPhysicalPath(params string[] parts)
        {
            var path = Path.Combine(new[] { AppContext.BaseDirectory }.Concat(parts).ToArray());
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return path;
        }

        public static string GetServerPath(params string[] parts)
        {
            return KDConfiguration.Current.SiteUrl + string.Join("/", parts);
        }

        /// <summary>The file behind a server path of this site.</summary>
        public static string GetPhysicalPathOfServerPath(string serverPath)
        {
            var relative = Uri.UnescapeDataString(serverPath.Substring(KDConfiguration.Current.SiteUrl.Length));
            return GetPhysicalPath(relative.Split('/'));
        }

        public static string UrlEncode(string text)
        {
            return Uri.EscapeDataString(text);
        }
    }
}

namespace Kingdee.BOS.JSON
{
    public class JSONObject : Dictionary<string, object>
    {
        public void Put(string key, object value)
        {
            this[key] = value;
        }

        public string ToJSONString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }

    public class JSONArray : List<object> { }
}

namespace Kingdee.BOS.Core
{
    public static class FormConst
    {
        public const long AdministratorID = 16394;
    }

    public static class KeyConst
    {
        public const string TEMPFILEPATH = "TempFile";
    }

    public enum ScheduleStatus { Ready, Running, Stopped }

    public class Schedule
    {
        public string ScheduleId { get; set; }
        public ScheduleStatus Status { get; set; }
    }
}

namespace Kingdee.BOS.Core.Util
{
    public static class DataMonitorUtils
    {
        private static readonly Type[] notMonitored =
        {
            typeof(PictureField), typeof(ImageField), typeof(ImageFileServerField), typeof(AttachmentField), typeof(AttachmentsField),
            typeof(RichEditField), typeof(FileUpdateField), typeof(LargeRichTextField)
        };

        /// <summary>A stored field that is not a picture, image, attachment, rich text, file or large text field.</summary>
        public static bool IsCanMonitorField(Field field)
        {
            return field != null && !string.IsNullOrEmpty(field.Entity.TableName) && !notMonitored.Contains(field.GetType());
        }
    }

    public static class ViewUtils
    {
        public static string GetFormId(FormView view)
        {
            return view == null ? null : view.FormId;
        }
    }

    public static class CacheUtil
    {
        public static void ClearCache(string dbId, string region, string key)
        {
            // Clears nothing: it only records the region and key as a runtime line and ignores
            // dbId. The platform removes the cached entry.
            FormRuntime.Active.Record(null, string.Format("cache cleared {0} {1}", region, key));
        }
    }
}

namespace Kingdee.BOS.App.Core.ScheduleService
{
    public class ScheduleWriter
    {
        public void UpdateScheduleStatus(Context ctx, string scheduleId, Kingdee.BOS.Core.ScheduleStatus status)
        {
            // Changes no stored schedule: it only records the id and status as a runtime line. The
            // platform writes the new status for that schedule.
            FormRuntime.Active.Record(null, string.Format("schedule {0} {1}", scheduleId, status));
        }
    }
}

namespace Kingdee.BOS.Log
{
    public static class LoggerWithContext
    {
        public static void Error(Context ctx, string subSystem, string message, Exception ex)
        {
            // Writes no log entry: it only records the subsystem and message as a runtime line and
            // ignores ctx and ex. The platform's logger keeps the error with its exception.
            FormRuntime.Active.Record(null, string.Format("logger {0}: {1}", subSystem, message));
        }
    }
}

namespace Kingdee.BOS.Core.Log
{
    public enum OperatingEnvironment { Client, Windows, Web }

    public class LogObject
    {
        public string Description { get; set; }
        public OperatingEnvironment Environment { get; set; }
        public string ObjectTypeId { get; set; }
        public string OperateName { get; set; }
        public string SubSystemId { get; set; }
    }
}

namespace Kingdee.BOS.ServiceHelper.Excel
{
    public enum SaveFileType { Strem, File }

    /// <summary>Writes a table to an .xlsx file with ClosedXML, at the file behind a server path of this site.</summary>
    public class ExcelOperation : IDisposable
    {
        private ClosedXML.Excel.XLWorkbook book;

        public void BeginExport()
        {
            book = new ClosedXML.Excel.XLWorkbook();
        }

        public void TableToExcel(DataTable table, bool withHeader, int firstRow, int firstColumn)
        {
            var sheet = book.Worksheets.Add("Sheet1");
            int row = firstRow + 1;
            if (withHeader)
            {
                for (int c = 0; c < table.Columns.Count; c++)
                {
                    sheet.Cell(row, firstColumn + c + 1).Value = table.Columns[c].ColumnName;
                }
                row++;
            }
            foreach (DataRow dataRow in table.Rows)
            {
                for (int c = 0; c < table.Columns.Count; c++)
                {
                    sheet.Cell(row, firstColumn + c + 1).Value = FormRuntime.Text(dataRow[c]);
                }
                row++;
            }
        }

        public void EndExport(string serverPath, SaveFileType type)
        {
            book.SaveAs(Kingdee.BOS.Util.PathUtils.GetPhysicalPathOfServerPath(serverPath));
        }

        public void Dispose()
        {
            if (book != null)
            {
                book.Dispose();
            }
        }
    }
}

namespace Kingdee.BOS.Core.FileServer
{
    public enum DownloadIdType { ID, Path }
}

namespace Kingdee.BOS.ServiceHelper.FileServer
{
    /// <summary>The file server's URLs, under the site's URL setting.</summary>
    public static class FileServerHelper
    {
        public static string GetAppSiteOuterNetUrl(Context ctx, System.Web.HttpRequest request)
        {
            return request.Url;
        }

        public static string GetDownloadUrl(Context ctx, Kingdee.BOS.Core.FileServer.DownloadIdType type, string id, string token)
        {
            return "FileServer/Download?fileId=" + Uri.EscapeDataString(id ?? "");
        }
    }
}

namespace Kingdee.BOS.MC.ServiceHelper
{
    public static class ProductModelManagerHelper
    {
        public static bool IsPublicCloud(Context ctx)
        {
            return KDConfiguration.Current.IsPublicCloud;
        }
    }
}

namespace Kingdee.BOS.MC.ServiceFacade.KDServiceClient
{
    /// <summary>The management site's service; the site is not here, so its answer is the setting.</summary>
    public class ProductModelManagerProxy
    {
        public string HostURL { get; set; }

        public bool IsPublicCloud(Context ctx)
        {
            return KDConfiguration.Current.IsPublicCloud;
        }
    }
}

namespace System.Web
{
    public class HttpRequest
    {
        /// <summary>
        /// Always gives the SiteUrl setting as a string. System.Web's HttpRequest.Url is instead
        /// the Uri of the request being served.
        /// </summary>
        public string Url { get { return Kingdee.BOS.KDConfiguration.Current.SiteUrl; } }
    }

    /// <summary>The web host is not here; the runtime sets the current context.</summary>
    public class HttpContext
    {
        public static HttpContext Current { get; set; }

        public HttpRequest Request { get; } = new HttpRequest();
    }
}
