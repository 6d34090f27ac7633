using MqUtilsNET;

namespace MqRulesNET
{
    /// <summary>
    /// The program's Chilkat licence: Chilkat's components work once unlocked with the purchased unlock
    /// code. The code is not part of this source: UNLOCK_CODE is a placeholder, which Chilkat refuses,
    /// so the components stay locked.
    /// </summary>
    public class MqChilkat
    {
        public const string UNLOCK_CODE = "<CHILKAT_UNLOCK_CODE>";

        private static bool _unlocked;

        /// <summary>
        /// Unlocks Chilkat unless it already is; false, with Chilkat's reason logged, when it refuses.
        /// </summary>
        public static bool UnlockifNecessary()
        {
            if (!_unlocked)
            {
                Chilkat.MailMan mailMan = new Chilkat.MailMan();
                _unlocked = mailMan.UnlockComponent(UNLOCK_CODE);
                if (!_unlocked)
                {
                    MqEventLog.LogError("Chilkat is not unlocked: " + mailMan.LastErrorText);
                }
            }
            return _unlocked;
        }

        /// <summary>
        /// 1 when Chilkat is unlocked, 0 when not.
        /// </summary>
        public int Activate()
        {
            return UnlockifNecessary() ? 1 : 0;
        }
    }
}
