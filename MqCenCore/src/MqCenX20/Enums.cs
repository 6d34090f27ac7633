namespace MqCenX20
{
    /// <summary>
    /// Why an asset is requested: for a role the person takes, or asked for.
    /// </summary>
    public enum assetRequestType
    {
        role = 1,
        request = 2
    }
}
