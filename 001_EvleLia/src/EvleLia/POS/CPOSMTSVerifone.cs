/*
 * Specializes the base POS connector so that the acquirer it reports is this fixed device
 * identifier.
 */
namespace EvleLia.POS
{
    public class CPOSMTSVerifone : CPOSDualConnector
    {
        public CPOSMTSVerifone(string comPort, IPosStatusForm form) : base(comPort, form)
        {

        }

        /// <summary>
        /// The acquirer and the device ID share one constant, so editing it changes both.
        /// </summary>
        protected override string GetAcquirer() { return DEVICE_ID; }

        public const string DEVICE_ID = @"mtsverifone";
    }
}
