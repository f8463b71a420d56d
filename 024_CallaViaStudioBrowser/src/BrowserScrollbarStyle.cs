/*
 * Builds a JavaScript snippet that applies or removes a scrollbar stylesheet in the page. Mode 1
 * forces wide, always-visible scrollbars, mode 2 hides them, and any other mode removes the sheet.
 * The sheet is kept under a global Symbol key, so repeated runs replace one sheet rather than
 * stacking new ones.
 */
using System.Text.Json;
namespace CallaVia.Studio.Browser;
public static class BrowserScrollbarStyle
{
    public static string CreateScript(int mode)
    {
        string value = mode switch
        {
            1 => "html{overflow:scroll!important}*{scrollbar-width:auto!important;scrollbar-color:auto!important}::-webkit-scrollbar{display:block!important;width:24px!important;height:24px!important}::-webkit-scrollbar-track,::-webkit-scrollbar-corner{background:rgba(127,127,127,.2)!important}::-webkit-scrollbar-thumb{background:#999!important;border:4px solid transparent!important;background-clip:padding-box!important;border-radius:12px!important}",
            2 => "*{scrollbar-width:none!important}::-webkit-scrollbar{display:none!important}",
            _ => string.Empty,
        };
        // The CSS is embedded through JSON serialization, so it becomes an escaped JS string
        // literal. An empty value is falsy and takes the removal branch.
        return "(()=>{const key=Symbol.for('callavia.scrollbar-appearance');let s=window[key];const css=" + JsonSerializer.Serialize(value, (JsonSerializerOptions?)null) + ";if(!css){if(s){document.adoptedStyleSheets=document.adoptedStyleSheets.filter(v=>v!==s);delete window[key];}return;}if(!s){s=new CSSStyleSheet();window[key]=s;}s.replaceSync(css);if(!document.adoptedStyleSheets.includes(s))document.adoptedStyleSheets=[...document.adoptedStyleSheets,s];})()";
    }
}
