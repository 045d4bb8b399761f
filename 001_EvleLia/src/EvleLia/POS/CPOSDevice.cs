namespace EvleLia.POS
{

    using System.Collections.Generic;


    /// <summary>
    /// Модель POS устройства, используемого в ДЭ "Subscriber"
    /// </summary>
    public class CPOSDevice
    {
        /// <summary>
        /// Устройство активно
        /// </summary>
        public bool enabled;
        /// <summary>
        /// Вид устройства
        /// </summary>
        public string title;
        /// <summary>
        /// Список идентификаторов терминалов, установленных на устройстве
        /// </summary>
        public List<uint> tids;


        /// <summary>
        /// Конструктор класса CPOSDevice
        /// </summary>
        /// <param name="isEnabled">Устройство активно</param>
        /// <param name="sTitle">Вид устройства</param>
        public CPOSDevice(bool isEnabled, string sTitle)
        {
            // A device with an empty title is always treated as inactive, whatever isEnabled says.
            enabled = isEnabled && (sTitle != string.Empty);
            // The title is stored as given, even when it switched the device off.
            title = sTitle;
        }

    }

}
