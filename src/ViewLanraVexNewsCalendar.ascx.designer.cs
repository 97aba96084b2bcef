namespace EvriRen.Modules.LanraVexNews.Calendar {
    
    
    /// <summary>
    /// ViewLanraVexNewsCalendar class.
    /// </summary>
    /// <remarks>
    /// Auto-generated partial class.
    /// </remarks>
    public partial class ViewLanraVexNewsCalendar {
    }
}
