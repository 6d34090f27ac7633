namespace MqCenCore
{
    /// <summary>
    /// What the program's calls to other systems give back.
    /// </summary>
    public static class MqApi
    {
        public enum MqLiveReturn
        {
            SUCCESS = 0
        }
    }
}
