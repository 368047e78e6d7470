/*
 * Chooses the MaxMobile installer for the requesting handset from its browser capabilities and
 * user-agent string. A BlackBerry is recognised by its reported browser name, a BLACKBERRY9530
 * agent, or a WebKit agent naming BlackBerry. Its OS version is then read from the agent where
 * needed and mapped to one of three JAD files by string comparison. Windows CE, Pocket PC and
 * Smartphone agents go to the Windows Mobile options page. Any other agent gets instructions for
 * switching the BlackBerry browser's emulation mode.
 */
using System;

public partial class MaxMobileDownload_Download : System.Web.UI.Page
{

    protected void Page_Load(object sender, EventArgs e)
    {
        System.Web.HttpBrowserCapabilities browserCaps = this.Request.Browser;
        String sBrowser = browserCaps.Browser;
        // Upper-cased once so the later Contains checks can use capital literals; a missing agent
        // becomes an empty string instead of null.
        String sUserAgent = (System.Web.HttpContext.Current.Request.UserAgent ?? "").ToUpper();
        bool blnIsBlackberry =
            sUserAgent.ToLower().Contains("webkit") && sUserAgent.ToLower().Contains("blackberry");//BlackBerry 9630/9650

        if ((sBrowser.ToLower().Equals("blackberry") || sUserAgent.Contains("BLACKBERRY9530") || blnIsBlackberry))
        {
            //browserCaps.Version Gives "6" in the case of BlackBerry devices, and doesn't give versions up to 5.0.
            String sNewVersion = browserCaps.Version;
            if (blnIsBlackberry)
            {
                int iBlackberryIndex = sUserAgent.IndexOf("VERSION/");
                if(iBlackberryIndex>=0)
                {
                    sNewVersion = sUserAgent.Substring(iBlackberryIndex);
                    iBlackberryIndex = sNewVersion.IndexOf(" ");
                    if(iBlackberryIndex>=0){
                        sNewVersion = sNewVersion.Substring(0,iBlackberryIndex).Trim();
                        iBlackberryIndex = sNewVersion.IndexOf("/");
                        sNewVersion = sNewVersion.Substring(iBlackberryIndex + 1);
                    }
                }
            }
            else if(sNewVersion.Equals("4.2"))//For JDE 4.2 and 4.2.1 browserCaps.Version Gives "4.2"
            {
                // Older agents carry the version as "BLACKBERRYmodel/x.y.z". Cutting at the next
                // space assumes one follows that token, since IndexOf returning -1 would make
                // Substring throw.
                int iBlackberryIndex = sUserAgent.IndexOf("BLACKBERRY");
                if(iBlackberryIndex>=0)
                {
                    sNewVersion = sUserAgent.Substring(iBlackberryIndex).Trim();
                    sNewVersion = sNewVersion.Substring(0,sNewVersion.IndexOf(" ")).Trim();
                    iBlackberryIndex = sNewVersion.IndexOf("/");
                    sNewVersion = sNewVersion.Substring(iBlackberryIndex + 1);
                }                
            }
            if (sNewVersion.CompareTo("4.2.1") < 0) {
                Response.Write("<p>Only RIM device software versions 4.2.1 and higher are supported.</p>");
            }
            else if (sNewVersion.CompareTo("4.5.0") < 0) {
                Response.Redirect("./4.2.1_to_4.3.x/maxmobile_420.jad");
            }
            else if (sNewVersion.CompareTo("4.7.0") < 0) {
                Response.Redirect("./4.5.0_to_4.6.x/maxmobile_450.jad");
            }
            else if (sNewVersion.CompareTo("4.7.0") >= 0) {
                Response.Redirect("./4.7.x/maxmobile_470.jad");
            }
            else {
                Response.Redirect("./DownloadOptions.html");
            }
        }
        else if ((browserCaps.Id.ToUpper().IndexOf("PPC") >= 0) && (sBrowser.ToUpper().IndexOf("MSIE") >= 0) || ((browserCaps.Platform.ToUpper().IndexOf("WINCE") >= 0) || 
                 (sUserAgent.Contains("WINDOWS CE")) || sUserAgent.Contains("SMARTPHONE") || sUserAgent.Contains("PPC")))
        {
            Response.Redirect("./WMDownloadOptions.html");  
        }
        else
        {
            // Reached when the agent matched neither BlackBerry nor Windows Mobile; the text
            // assumes a BlackBerry browser that identifies itself as some other browser.
            Response.Write("<p>In order to download MaxMobile for BlackBerry you need to change the configuration " +
                "setting of your BlackBerry web browser by following these steps: </p>" +
                "<p>1. Change emulation mode by opening the menu, going to Options > Browser Configuration > " +
                "Emulation Mode / Browser Identification, and changing the value to 'BlackBerry'.</p>" +
                "<p>2. Refresh the page by opening the menu and selecting Refresh.</p>" +
                "<p>NOTE that in some devices, the new setting won't take effect until a restart. You need to " +
                "turn off your device, remove the battery and replace it, and start the device again.</p>");
        }
    }
}
