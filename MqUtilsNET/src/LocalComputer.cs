namespace MqUtilsNET
{
    /// <summary>
    /// The machine the program runs on.
    /// </summary>
    public static class LocalComputer
    {
        /// <summary>
        /// How busy the processors are now, in percent (see VNProcess.GetCPU).
        /// </summary>
        public static float GetCPUUsagePercentage()
        {
            return VNProcess.GetCPU();
        }
    }
}
