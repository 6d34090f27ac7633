namespace MqCenCore.AndroidApp
{
    /// <summary>
    /// An update that the Android app is told of (AndroidApp/Get). The service has none to give: its
    /// answer is always an empty list.
    /// </summary>
    public class Response
    {
    }
}
