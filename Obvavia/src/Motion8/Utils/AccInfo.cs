/*
 * Holds a Valid flag, an Id, a version, a loader version and a UId byte array. The setters are
 * private and only the constructor assigns them. ToString prints UId as hex, or the text "null"
 * when the array is null.
 */
using System;

#nullable disable
namespace Obvavia.Motion8.Utils
{
    public class AccInfo
    {
        public AccInfo(bool valid, uint id, Version version, Version loaderVersion, byte[] uId)
        {
            Valid = valid;
            Id = id;
            Version = version;
            LoaderVersion = loaderVersion;
            UId = uId;
        }

        public bool Valid { get; private set; }

        public uint Id { get; private set; }

        public Version Version { get; private set; }

        public Version LoaderVersion { get; private set; }

        public byte[] UId { get; private set; }

        public override string ToString() => string.Format("Valid: {0}, Id: {1}, Version: {2}, LoaderVersion: {3}, UId: {4}", (object)Valid, (object)Id, (object)Version, (object)LoaderVersion, UId == null ? (object)"null" : (object)UId.ToHexString());
    }
}
