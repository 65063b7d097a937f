/*
 * Plain result types that the form receives from the reader: reader details on connect, and each
 * tag's EPC, PC word, TID and read time from an inventory.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Peldevik.RfidProgrammer
{
    internal sealed class ReaderInformation
    {
        public string Firmware { get; set; }
        public byte ReaderType { get; set; }
        public byte PowerDbm { get; set; }
        public byte Address { get; set; }
    }

    internal sealed class TagRead
    {
        public string Epc { get; set; }
        public string Pc { get; set; }
        public string Tid { get; set; }
        public DateTime MetadataReadAtUtc { get; set; }
    }

    internal sealed class InventoryResult
    {
        /// <summary>
        /// Builds Epcs once from the given tags, so it reflects Tags as they were at construction;
        /// a null tags argument throws.
        /// </summary>
        public InventoryResult(IReadOnlyList<TagRead> tags, int returnCode)
        {
            Tags = tags;
            Epcs = tags.Select(tag => tag.Epc).ToList();
            ReturnCode = returnCode;
        }

        public IReadOnlyList<TagRead> Tags { get; private set; }
        public IReadOnlyList<string> Epcs { get; private set; }
        public int ReturnCode { get; private set; }
    }
}
