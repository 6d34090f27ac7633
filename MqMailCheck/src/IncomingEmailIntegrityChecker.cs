/*
 * Exposes a Start method whose body is empty, so calling it does nothing.
 */
using System.Timers;
using MqCenCore;
using MqUtilsNET;

namespace MqMailCheck
{
    class IncomingEmailIntegrityChecker
    {        
        public void Start()
        {
        }
    }
}
