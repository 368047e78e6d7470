/*
 * Chooses a mobile download for the requesting device, using its browser capabilities and its
 * upper-cased user agent. BlackBerry devices are recognized by browser name, by a specific model
 * token or by a WebKit BlackBerry agent. Their device software version comes from the capabilities
 * or is parsed from the user agent, and that string picks a JAD file to redirect to, or an
 * unsupported-version message. Windows CE and Pocket PC agents go to a separate options page. All
 * other agents get steps for changing the BlackBerry browser's identification.
 */
using System;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

namespace Valraria.MobileSync
{
    public partial class bb : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            System.Web.HttpBrowserCapabilities browser = Request.Browser;

            String browserName = browser.Browser;
            // A null user agent becomes empty so the Contains and IndexOf checks below cannot
            // throw; upper-casing lets later checks use capital literals.
            String userAgent = (System.Web.HttpContext.Current.Request.UserAgent ?? "").ToUpper();

            // Both tokens must appear, and this flag also chooses the VERSION/ parsing path below.
            bool isWebKit = userAgent.ToLower().Contains("webkit") && userAgent.ToLower().Contains("blackberry");
            if (browserName.ToLower().Equals("blackberry") || userAgent.Contains("BLACKBERRY9530") || isWebKit)
            {
                String deviceVersion = browser.Version;
                if (isWebKit)
                {
                    int i = userAgent.IndexOf("VERSION/");
                    if (i >= 0)
                    {
                        String substring = userAgent.Substring(i);
                        i = substring.IndexOf(" ");
                        if (i >= 0)
                        {
                            substring = substring.Substring(0, i).Trim();
                            deviceVersion = substring.Substring(substring.IndexOf("/") + 1);
                        }
                    }
                }
                else if (deviceVersion.Equals("4.2"))
                {
                    // When capabilities report 4.2, the version is read from the model token
                    // instead, e.g. 'BLACKBERRY8300/4.2.2 PROFILE' gives '4.2.2'.
                    int deviceTypeStart = userAgent.IndexOf("BLACKBERRY");
                    if (deviceTypeStart >= 0)
                    {
                        String str = userAgent.Substring(deviceTypeStart).Trim();
                        str = str.Substring(0, str.IndexOf(" ")).Trim();
                        deviceTypeStart = str.IndexOf("/");
                        deviceVersion = str.Substring(deviceTypeStart + 1);
                    }
                }

                // Versions are compared as strings, so '4.2.2' falls between '4.2.1' and '4.5' and
                // selects the 4.2.1 to 4.3.x download.
                if (deviceVersion.CompareTo("4.2.1") < 0)
                {
                    Response.Write("<p>Only RIM device software versions 4.2.1 and higher are supported.</p>");
                }
                else if (deviceVersion.CompareTo("4.5") < 0)
                {
                    Response.Redirect("./MaxMobileDownload/4.2.1_to_4.3.x/maxmobile_420.jad");
                }
                else if (deviceVersion.CompareTo("4.7") < 0)
                {
                    Response.Redirect("./MaxMobileDownload/4.5.0_to_4.6.x/maxmobile_450.jad");
                }
                else if (deviceVersion.CompareTo("4.7") >= 0)
                {
                    Response.Redirect("./MaxMobileDownload/4.7.x/maxmobile_470.jad");
                }
                else
                {
                    Response.Redirect("./MaxMobileDownload/DownloadOptions.html");
                }
            }
            else if (((browser.Id.ToUpper().IndexOf("PPC") >= 0 && browserName.ToUpper().IndexOf("MSIE") >= 0)
                   || (browser.Platform.ToUpper().IndexOf("WINCE") >= 0 || userAgent.Contains("WINDOWS CE")
                   || userAgent.Contains("SMARTPHONE") || userAgent.Contains("PPC"))))
            {
                // Pocket PC Internet Explorer, a WinCE platform, or the agent tokens WINDOWS CE,
                // SMARTPHONE or PPC lead here.
                Response.Redirect("./MaxMobileDownload/WMDownloadOptions.html");
            }
            else
            {

                // Once the browser identifies as BlackBerry, a refresh of this page can take the
                // first branch.
                Response.Write("<p>In order to download MaxMobile for BlackBerry you need to change the configuration setting of your BlackBerry web browser by following these steps: </p>");
                Response.Write("<p>1. Change emulation mode by opening the menu, going to Options > Browser Configuration > Emulation Mode / Browser Identification, and changing the value to 'BlackBerry'.</p>");
                Response.Write("<p>2. Refresh the page by opening the menu and selecting Refresh.</p>");
                Response.Write("<p>NOTE that in some devices, the new setting won't take effect until a restart. You need to turn off your device, remove the battery and replace it, and start the device again.</p>");
            }
        }
    }
}
