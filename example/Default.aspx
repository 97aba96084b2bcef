<%@ Page Language="C#" AutoEventWireup="true" %>
<%@ Import Namespace="System.Linq" %>
<%@ Import Namespace="System.Xml.Linq" %>
<%@ Import Namespace="DotNetNuke.Entities.Modules" %>
<%@ Import Namespace="DotNetNuke.Entities.Modules.Actions" %>
<%@ Import Namespace="DotNetNuke.Entities.Portals" %>
<script runat="server">
    // The host's part: the page of one tab (?tabid=, else the first), each of its modules in a
    // container, as DotNetNuke puts modules on a page. Only the calendar view is this project's.
    protected void Page_Init(object sender, EventArgs e)
    {
        var portal = PortalSettings.Current;
        var tabs = XDocument.Load(Server.MapPath("~/App_Data/Portal.xml")).Root.Elements("tab").ToList();
        var tab = tabs.FirstOrDefault(t => (string)t.Attribute("id") == Request.QueryString["tabid"]) ?? tabs.First();
        Title = (string)tab.Attribute("name");
        foreach (var t in tabs)
            menu.Controls.Add(new LiteralControl("<a href=\"" + DotNetNuke.Common.Globals.NavigateURL((int)t.Attribute("id"), "") + "\">" + HttpUtility.HtmlEncode((string)t.Attribute("name")) + "</a> "));
        foreach (var m in tab.Elements("module"))
        {
            var info = new ModuleInfo { ModuleID = (int)m.Attribute("id"), TabID = (int)tab.Attribute("id"), PortalID = portal.PortalId,
                ModuleTitle = (string)m.Attribute("title"), ModuleDefinition = (string)m.Attribute("definition") };
            var container = new Panel { ID = "dnn_ctr" + info.ModuleID, CssClass = "DnnModule DnnModule-" + info.ModuleDefinition };
            modules.Controls.Add(container);
            if (info.ModuleDefinition != "Calendar")
            {
                container.Controls.Add(new LiteralControl("<h2 class=\"moduleTitle\">" + HttpUtility.HtmlEncode(info.ModuleTitle) + "</h2><p class=\"otherModule\">" + HttpUtility.HtmlEncode(info.ModuleDefinition) + " module (another part of the news module, not in this project)</p>"));
                continue;
            }
            var view = (PortalModuleBase)LoadControl("~/DesktopModules/LanraVexNews/Calendar/ViewLanraVexNewsCalendar.ascx");
            view.ID = "ctr" + info.ModuleID;
            view.ModuleConfiguration = info;
            container.Controls.Add(new TitleLiteral { Module = view });
            container.Controls.Add(new ActionsLiteral { Module = view });
            container.Controls.Add(view);
        }
    }

    // The container title, written at render time so that the module may change it while loading.
    class TitleLiteral : Control
    {
        public PortalModuleBase Module;
        protected override void Render(HtmlTextWriter w)
        {
            if (Module.ModuleConfiguration.Visibility != VisibilityState.None && Module.Visible)
                w.Write("<h2 class=\"moduleTitle\">" + HttpUtility.HtmlEncode(Module.ModuleConfiguration.ModuleTitle) + "</h2>");
        }
    }

    // The module's actions menu, shown to those who may edit.
    class ActionsLiteral : Control
    {
        public PortalModuleBase Module;
        protected override void Render(HtmlTextWriter w)
        {
            var actionable = Module as IActionable;
            if (actionable == null || !Module.IsEditable) return;
            w.Write("<ul class=\"moduleActions\">");
            foreach (var a in actionable.ModuleActions.Where(a => a.Visible))
                w.Write("<li><a class=\"moduleAction\" href=\"" + HttpUtility.HtmlAttributeEncode(a.Url) + "\">" + HttpUtility.HtmlEncode(a.Title) + "</a></li>");
            w.Write("</ul>");
        }
    }
</script>
<!DOCTYPE html>
<html>
<head runat="server">
    <title></title>
</head>
<body>
    <form id="Form" runat="server">
        <asp:ScriptManager ID="ScriptManager" runat="server" />
        <div class="menu"><asp:PlaceHolder ID="menu" runat="server" /></div>
        <div class="user"><%= DotNetNuke.Entities.Users.UserInfo.Current.UserID == -1 ? "Visitor" : "Signed in as " + HttpUtility.HtmlEncode(DotNetNuke.Entities.Users.UserInfo.Current.Username) %></div>
        <asp:PlaceHolder ID="modules" runat="server" />
    </form>
</body>
</html>
