// Stand-in for the DotNetNuke host (portal, tabs, modules, users, cache, URLs, localization).
// DotNetNuke itself is not served by any registry reached here; this assembly gives the module
// only the host members it calls, doing their work over the site file App_Data/Portal.xml.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Caching;
using System.Web.UI;
using System.Xml.Linq;
using DotNetNuke.Entities.Modules.Actions;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Entities.Users;
using DotNetNuke.Security;

namespace ASP
{
    /// <summary>
    /// The application class ASP.NET generates from the host's Global.asax.
    /// </summary>
    public class global_asax : HttpApplication
    {
    }
}

namespace DotNetNuke.Common
{
    public static class Globals
    {
        public static string ApplicationPath
        {
            get
            {
                return (HttpRuntime.AppDomainAppVirtualPath ?? "/").TrimEnd('/');
            }
        }

        /// <summary>
        /// The page of a tab, with each non-empty "key=value" parameter added to its query.
        /// </summary>
        public static string NavigateURL(int tabId, string controlKey, params string[] additionalParameters)
        {
            var parts = new List<string> { "tabid=" + tabId };
            if (!string.IsNullOrEmpty(controlKey))
            {
                parts.Add("ctl=" + controlKey);
            }
            parts.AddRange(additionalParameters.Where(p => !string.IsNullOrEmpty(p)));
            return ApplicationPath + "/Default.aspx?" + string.Join("&", parts);
        }
    }
}

namespace DotNetNuke.Common.Utilities
{
    public static class DataCache
    {
        public static object GetCache(string key)
        {
            return HttpRuntime.Cache.Get(key);
        }

        /// <summary>
        /// Stores a value for 20 minutes; a null value removes the entry.
        /// </summary>
        public static void SetCache(string key, object value)
        {
            if (value == null)
            {
                HttpRuntime.Cache.Remove(key);
            }
            else
            {
                HttpRuntime.Cache.Insert(key, value, null, DateTime.UtcNow.AddMinutes(20), Cache.NoSlidingExpiration);
            }
        }
    }
}

namespace DotNetNuke.Entities.Portals
{
    /// <summary>
    /// The portal of the site file, read once per request.
    /// </summary>
    public class PortalSettings
    {
        public int PortalId { get; set; }
        public TimeZoneInfo TimeZone { get; set; }
        public string DefaultLanguage { get; set; }
        public string AdministratorRoleName { get; set; }
        internal XElement Data { get; set; }

        public static PortalSettings Current
        {
            get
            {
                var ctx = HttpContext.Current;

                // The portal is kept in the request items, so the site file is read only once
                // per request.
                var ps = ctx.Items["PortalSettings"] as PortalSettings;
                if (ps != null)
                {
                    return ps;
                }

                // Read the site file; missing optional attributes fall back to their defaults.
                var root = XDocument.Load(ctx.Server.MapPath("~/App_Data/Portal.xml")).Root;
                ps = new PortalSettings
                {
                    Data = root,
                    PortalId = (int)root.Attribute("id"),
                    TimeZone = TimeZoneInfo.FindSystemTimeZoneById((string)root.Attribute("timeZone") ?? "UTC"),
                    DefaultLanguage = (string)root.Attribute("defaultLanguage") ?? "en-US",
                    AdministratorRoleName = (string)root.Attribute("administratorRole") ?? "Administrators"
                };
                ctx.Items["PortalSettings"] = ps;
                return ps;
            }
        }
    }
}

namespace DotNetNuke.Entities.Users
{
    /// <summary>
    /// A user of the site file; the request names one by the cookie "dnnuser", else it is an anonymous visitor.
    /// </summary>
    public class UserInfo
    {
        public int UserID { get; set; } = -1;
        public string Username { get; set; } = "";
        public bool IsSuperUser { get; set; }
        public string[] Roles { get; set; } = new string[0];

        public bool IsInRole(string role)
        {
            return Roles.Contains(role, StringComparer.OrdinalIgnoreCase);
        }

        public static UserInfo Current
        {
            get
            {
                var ctx = HttpContext.Current;

                // The user name comes from the "dnnuser" cookie, when the request has one.
                string name = null;
                var cookie = ctx.Request.Cookies["dnnuser"];
                if (cookie != null)
                {
                    name = cookie.Value;
                }

                // Look the name up among the users of the site file.
                XElement node = null;
                if (!string.IsNullOrEmpty(name))
                {
                    node = PortalSettings.Current.Data.Elements("user").FirstOrDefault(u => (string)u.Attribute("name") == name);
                }

                // An unknown or missing name gives an anonymous visitor.
                if (node == null)
                {
                    return new UserInfo();
                }
                return new UserInfo
                {
                    UserID = (int)node.Attribute("id"),
                    Username = name,
                    IsSuperUser = (bool?)node.Attribute("superUser") ?? false,
                    Roles = ((string)node.Attribute("roles") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                };
            }
        }
    }
}

namespace DotNetNuke.Entities.Tabs
{
    public class TabInfo
    {
        public int TabID { get; set; }
    }

    public class TabController
    {
        public TabInfo GetTab(int tabId, int portalId, bool ignoreCache)
        {
            var node = PortalSettings.Current.Data.Elements("tab").FirstOrDefault(t => (int)t.Attribute("id") == tabId);
            if (node == null)
            {
                return null;
            }
            return new TabInfo { TabID = tabId };
        }
    }
}

namespace DotNetNuke.Entities.Modules
{
    public enum VisibilityState { Maximized, Minimized, None }

    public class ModuleInfo
    {
        public int ModuleID { get; set; }
        public int TabID { get; set; }
        public int PortalID { get; set; }
        public string ModuleTitle { get; set; }
        /// <summary>
        /// The module definition, for example "Calendar" or "CalendarEventDetails".
        /// </summary>
        public string ModuleDefinition { get; set; }
        public VisibilityState Visibility { get; set; }
    }

    public class ModuleController
    {
        /// <summary>
        /// The module of the site file on that tab, or null.
        /// </summary>
        public ModuleInfo GetModule(int moduleId, int tabId)
        {
            var ps = PortalSettings.Current;

            // Find the module by its id among the modules of the tab.
            var node = ps.Data.Elements("tab").Where(t => (int)t.Attribute("id") == tabId).Elements("module").FirstOrDefault(m => (int)m.Attribute("id") == moduleId);
            if (node == null)
            {
                return null;
            }

            // The title and definition come from the module's attributes.
            return new ModuleInfo
            {
                ModuleID = moduleId,
                TabID = tabId,
                PortalID = ps.PortalId,
                ModuleTitle = (string)node.Attribute("title"),
                ModuleDefinition = (string)node.Attribute("definition")
            };
        }
    }

    public interface IActionable
    {
        ModuleActionCollection ModuleActions { get; }
    }

    public class PortalModuleBase : UserControl
    {
        private int nextActionId;
        public ModuleInfo ModuleConfiguration { get; set; }

        public int ModuleId
        {
            get
            {
                return ModuleConfiguration.ModuleID;
            }
        }

        public int TabId
        {
            get
            {
                return ModuleConfiguration.TabID;
            }
        }

        public int PortalId
        {
            get
            {
                return ModuleConfiguration.PortalID;
            }
        }

        public PortalSettings PortalSettings
        {
            get
            {
                return PortalSettings.Current;
            }
        }

        public UserInfo UserInfo
        {
            get
            {
                // The user is looked up once per request and kept in the request items.
                var user = HttpContext.Current.Items["UserInfo"] as UserInfo;
                if (user == null)
                {
                    user = UserInfo.Current;
                    HttpContext.Current.Items["UserInfo"] = user;
                }
                return user;
            }
        }

        public int UserId
        {
            get
            {
                return UserInfo.UserID;
            }
        }

        /// <summary>
        /// Administrators and super users may edit every module.
        /// </summary>
        public bool IsEditable
        {
            get
            {
                return UserInfo.IsSuperUser || UserInfo.IsInRole(PortalSettings.AdministratorRoleName);
            }
        }

        public string ControlPath
        {
            get
            {
                return TemplateSourceDirectory + "/";
            }
        }

        public string LocalResourceFile
        {
            get
            {
                return ControlPath + "App_LocalResources/" + Path.GetFileName(AppRelativeVirtualPath);
            }
        }

        /// <summary>
        /// The container the host placed the module in.
        /// </summary>
        public Control ContainerControl
        {
            get
            {
                return Parent;
            }
        }

        public int GetNextActionID()
        {
            return ++nextActionId;
        }
    }
}

namespace DotNetNuke.Entities.Modules.Actions
{
    public enum ModuleActionType { AddContent }

    public class ModuleAction
    {
        public int ID;
        public string Title;
        public string Url;
        public ModuleActionType ActionType;
        public DotNetNuke.Security.SecurityAccessLevel Secure;
        public bool Visible;
    }

    public class ModuleActionCollection : List<ModuleAction>
    {
        public ModuleAction Add(int id, string title, ModuleActionType actionType, string actionParameter, string icon, string url,
            bool useActionEvent, SecurityAccessLevel secure, bool visible, bool newWindow)
        {
            var action = new ModuleAction
            {
                ID = id,
                Title = title,
                ActionType = actionType,
                Url = url,
                Secure = secure,
                Visible = visible
            };
            Add(action);
            return action;
        }
    }
}

namespace DotNetNuke.Security
{
    public enum SecurityAccessLevel { View, Edit, Admin }

    public class PortalSecurity
    {
        public enum FilterFlag { NoScripting }

        /// <summary>
        /// Removes script and style blocks, event-handler attributes and javascript: URLs.
        /// </summary>
        public string InputFilter(string userInput, FilterFlag filterType)
        {
            if (string.IsNullOrEmpty(userInput))
            {
                return userInput;
            }

            // Remove whole script, style, object, embed and iframe blocks with their content.
            var s = Regex.Replace(userInput, @"<(script|style|object|embed|iframe)\b[^>]*>.*?</\1\s*>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            // Remove the remaining single or self-closing tags of those kinds.
            s = Regex.Replace(s, @"<(script|object|embed|iframe)\b[^>]*/?>", "", RegexOptions.IgnoreCase);
            // Remove event-handler attributes such as onclick.
            s = Regex.Replace(s, @"\son\w+\s*=\s*(""[^""]*""|'[^']*'|[^\s>]+)", "", RegexOptions.IgnoreCase);
            // Remove javascript: and vbscript: URL schemes.
            return Regex.Replace(s, @"(javascript|vbscript)\s*:", "", RegexOptions.IgnoreCase);
        }
    }
}

namespace DotNetNuke.Services.Url.FriendlyUrl
{
    public class FriendlyUrlProvider
    {
        private static readonly FriendlyUrlProvider instance = new FriendlyUrlProvider();

        public static FriendlyUrlProvider Instance()
        {
            return instance;
        }

        /// <summary>
        /// An application-rooted URL for "~/Default.aspx?..." paths; other paths are query parts of the tab's page.
        /// </summary>
        public string FriendlyUrl(TabInfo tab, string path)
        {
            if (path.StartsWith("~/"))
            {
                return DotNetNuke.Common.Globals.ApplicationPath + "/" + path.Substring(2).Replace("?&", "?");
            }
            return DotNetNuke.Common.Globals.NavigateURL(tab.TabID, "") + path;
        }
    }
}

namespace DotNetNuke.Services.Localization
{
    public class Locale
    {
    }

    public class LocaleController
    {
        public Dictionary<string, Locale> GetLocales(int portalID)
        {
            return PortalSettings.Current.Data.Elements("locale").Select(l => (string)l.Attribute("code")).ToDictionary(c => c, c => new Locale());
        }
    }

    public static class Localization
    {
        /// <summary>
        /// The value of a key in a .resx file ("Key" means "Key.Text"); null when the file or key is missing.
        /// </summary>
        public static string GetString(string key, string resourceFileRoot)
        {
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(resourceFileRoot))
            {
                return null;
            }

            // A key without a dot names the "Text" entry, and the file name may leave out ".resx".
            var name = key.Contains(".") ? key : key + ".Text";
            var file = resourceFileRoot.EndsWith(".resx") ? resourceFileRoot : resourceFileRoot + ".resx";
            var path = HttpContext.Current.Server.MapPath(file);

            // The values of each file are cached until the file changes; a missing file gives no values.
            var values = HttpRuntime.Cache.Get("resx:" + path) as Dictionary<string, string>;
            if (values == null)
            {
                if (File.Exists(path))
                {
                    values = XDocument.Load(path).Root.Elements("data").ToDictionary(d => (string)d.Attribute("name"), d => (string)d.Element("value"));
                }
                else
                {
                    values = new Dictionary<string, string>();
                }
                HttpRuntime.Cache.Insert("resx:" + path, values, File.Exists(path) ? new CacheDependency(path) : null);
            }

            // Look the key up; a missing key gives null.
            string value;
            if (values.TryGetValue(name, out value))
            {
                return value;
            }
            return null;
        }

        public static CultureInfo GetPageLocale(PortalSettings portalSettings)
        {
            return Thread.CurrentThread.CurrentCulture;
        }
    }
}

namespace DotNetNuke.Services.Exceptions
{
    public static class Exceptions
    {
        /// <summary>
        /// Logs the error and shows a short notice in place of the module.
        /// </summary>
        public static void ProcessModuleLoadException(Control ctrl, Exception exc)
        {
            Console.Error.WriteLine(exc);
            ctrl.Controls.Clear();
            ctrl.Controls.Add(new LiteralControl("<div class=\"dnnFormMessage dnnFormWarning\">Error: " + HttpUtility.HtmlEncode(ctrl.ID) + " is currently unavailable.</div>"));
        }
    }
}

namespace DotNetNuke.Framework
{
    public class CDefault : Page
    {
        public new string Title { get; set; } = "";
    }
}
