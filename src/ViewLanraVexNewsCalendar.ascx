<%@ Control Language="C#" AutoEventWireup="true" Inherits="EvriRen.Modules.LanraVexNews.Calendar.ViewLanraVexNewsCalendar" %>
<asp:Literal ID="litSettingsInfo" runat="server" Visible="false" />
<asp:PlaceHolder ID="includeJavaScriptToolTip" runat="server" />
<div <%= MainDivClass %>>
    <asp:UpdatePanel ID="upCalendar" runat="server" OnUnload="UpdatePanel_Unload">
        <ContentTemplate>
            <asp:Panel ID="pnlCalendarArchive" runat="server">
                <div id="divAdvancedIcons" runat="server" visible="false" class="calendarAdvancedIcons"><ul class="list-inline pull-right"><asp:PlaceHolder ID="phAdvancedIcons" runat="server" /></ul></div>
                <div id="divCalendarMonthSelect" runat="server" visible="false" class="calendarMonthSelect">
                    <asp:DropDownList ID="ddlCalendarMonthSelect" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlCalendarMonthSelect_SelectedIndexChanged" />
                </div>
                <asp:Calendar ID="calDate" runat="server" CssClass="LanraVexNewsCalendar" ShowNextPrevMonth="false" OnUnload="calDate_Unload" />
            </asp:Panel>
        </ContentTemplate>
    </asp:UpdatePanel>
    <asp:PlaceHolder ID="includeFullCalendar" runat="server" />
    <asp:Panel ID="pnlEventArchive" runat="server" Visible="false" CssClass="upcomingEvents">
        <h1 id="EventH1" runat="server"><%= EventHeader %></h1>
        <asp:PlaceHolder ID="phUpcomingEventsIcons" runat="server" />
        <asp:PlaceHolder ID="phupcomingEventsArchive" runat="server" />
    </asp:Panel>
    <asp:Panel ID="pnlMonthlyArchive" runat="server" Visible="false" CssClass="monthlyArchive">
        <h2 class="archiveHeader"><%= ArchiveHeader %></h2>
        <asp:Literal ID="htmlArchive" runat="server" />
    </asp:Panel>
    <asp:Label ID="lblCalMessage" runat="server" Visible="false" CssClass="calendarMessage" Text="Nothing is enabled for this calendar: turn on the calendar, the upcoming events or the monthly archive in its settings." />
    <asp:Label ID="lblContactFormSubject" runat="server" Visible="false" />
</div>
