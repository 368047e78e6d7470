using System.Web;

/// <summary>
/// The site's entries (FeatureConfig.ashx, InterfaceCustomization.ashx) to the features and label customization
/// handlers: they serve a signed-in device, found by its DeviceId in the cache as the web service keeps it, from the
/// address that signed it in.
/// </summary>
public abstract class SignedInDeviceEntry : IHttpHandler
{
    public bool IsReusable { get { return false; } }

    public void ProcessRequest(HttpContext context)
    {
        string deviceId = context.Request["DeviceId"];
        SyncSessionInfo si = deviceId == null ? null : context.Cache.Get(deviceId) as SyncSessionInfo;
        if (si == null || !si.AuthenticatedFrom(context.Request.UserHostAddress))
        {
            context.Response.StatusCode = 403;
            context.Response.Write(enSyncError.eNotAuthenticated.ToString());
        }
        else if (!Download(si, deviceId, context))
        {
            context.Response.StatusCode = 204;
        }
    }

    protected abstract bool Download(SyncSessionInfo si, string deviceId, HttpContext context);
}

public class FeatureConfigEntry : SignedInDeviceEntry
{
    protected override bool Download(SyncSessionInfo si, string deviceId, HttpContext context)
    {
        return new FeatureConfigHandler(si).DownloadXml(context);
    }
}

/// <summary>
/// Each call answers the next chunk of the labels of the customization Type; none is left when it answers 204.
/// </summary>
public class InterfaceCustomizationEntry : SignedInDeviceEntry
{
    protected override bool Download(SyncSessionInfo si, string deviceId, HttpContext context)
    {
        return new InterfaceCustomizationHandler(si).DownloadXml(deviceId, context.Request["Type"], context);
    }
}
