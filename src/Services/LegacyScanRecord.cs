using System;

namespace TelveVia.App.Droid.Services
{
    /// <summary>
    /// Reads a raw advertising record: a run of length-type-data structures.
    /// </summary>
    public class LegacyScanRecord
    {
        private const int ManufacturerSpecificData = 0xFF;

        private byte[] _manufacturerSpecificData;

        /// <summary>
        /// Parsing stops at a zero length or at a structure that runs past the end of the record.
        /// </summary>
        public static LegacyScanRecord ParseFromBytes(byte[] scanRecord)
        {
            var record = new LegacyScanRecord();
            int index = 0;
            while (index < scanRecord.Length)
            {
                int length = scanRecord[index++];
                if (length == 0 || index + length > scanRecord.Length)
                    break;

                if (scanRecord[index] == ManufacturerSpecificData && record._manufacturerSpecificData == null)
                {
                    record._manufacturerSpecificData = new byte[length - 1];
                    Array.Copy(scanRecord, index + 1, record._manufacturerSpecificData, 0, length - 1);
                }
                index += length;
            }
            return record;
        }

        /// <summary>
        /// The data of the first manufacturer-specific structure, company id included, or null when there is none.
        /// </summary>
        public byte[] GetManufacturerSpecificData()
        {
            return _manufacturerSpecificData;
        }
    }
}
