/*
 * Defines the serializable firmware package, made of a header plus lists of hex records and flash
 * page records, and reads or writes it with BinaryFormatter. Writing installs no binder. Both
 * readers, from a file or from the embedded resource, install FirmwareDataBinder, so only the
 * listed package types and their collections can be created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Reflection;
using System.Xml.Serialization;

namespace PCFirmwareLoader
{
    /// <summary>
    /// Summary values stored with the package. numFullPages and bytesRemaining have the same types
    /// as the pageCount and remaining parameters of WriteFlashSettings.
    /// </summary>
    [Serializable]
    public class FirmwareDataFileHeader
    {
        public UInt16 programCRC;
        public UInt32 programStartAddress;
        public UInt32 programLength;

        public UInt32 numHexRecords;
        public UInt32 numFlashRecords;

        public byte progId;
        public UInt16 numFullPages;
        public byte bytesRemaining;

        public UInt32 firmwareId, vmajor, vminor;
    }

    [Serializable]
    public class MicrochipHexRecord
    {
        public Byte[] record;
    }

    [Serializable]
    public class FlashPageRecord
    {
        public Byte[] record;
    }

    /// <summary>
    /// Resolves each type named in the stream from its type and assembly names. It throws
    /// SerializationException unless the result is one of allowedTypes, and a name that does not
    /// resolve fails the same way.
    /// </summary>
    sealed class FirmwareDataBinder : SerializationBinder
    {
        static readonly Type[] allowedTypes =
        {
            typeof(FirmwareData),
            typeof(FirmwareDataFileHeader),
            typeof(MicrochipHexRecord),
            typeof(FlashPageRecord),
            typeof(List<MicrochipHexRecord>),
            typeof(List<FlashPageRecord>),
            typeof(MicrochipHexRecord[]),
            typeof(FlashPageRecord[]),
            typeof(Byte[])
        };

        public override Type BindToType(string assemblyName, string typeName)
        {
            Type type = Type.GetType(typeName + ", " + assemblyName);

            if (type == null || Array.IndexOf(allowedTypes, type) < 0)
                throw new SerializationException("Unexpected type in firmware data: " + typeName);

            return type;
        }
    }

    [Serializable]
    public class FirmwareData
    {
        public FirmwareDataFileHeader header;
        public List<MicrochipHexRecord> hexRecords;
        public List<FlashPageRecord> pageRecords;

        /// <summary>
        /// Creates an empty header and empty lists so a new package can be filled and saved without
        /// null checks.
        /// </summary>
        public FirmwareData()
        {
            header = new FirmwareDataFileHeader();
            hexRecords = new List<MicrochipHexRecord>();
            pageRecords = new List<FlashPageRecord>();
        }

        /// <summary>
        /// Serializes the whole object graph. File.Create truncates any existing file of that name.
        /// </summary>
        public void ToFile(string fname)
        {
            using (FileStream binFile = File.Create(fname))
            {
                BinaryFormatter serializer = new BinaryFormatter();

                serializer.Serialize(binFile, this);
            }
        }

        /// <summary>
        /// Reads the package built into this assembly as a manifest resource. The resource name
        /// must match exactly, including its namespace prefix.
        /// </summary>
        public static FirmwareData FromAssembly()
        {
            using (Stream binFile = Assembly.GetExecutingAssembly().GetManifestResourceStream("PCFirmwareLoader.firmware.eff"))
            {
                BinaryFormatter serializer = new BinaryFormatter();
                serializer.Binder = new FirmwareDataBinder();

                return (FirmwareData)serializer.Deserialize(binFile);
            }
        }

        public static FirmwareData FromFile(string fname)
        {
            using (FileStream binary = File.OpenRead(fname))
            {
                BinaryFormatter deserialize = new BinaryFormatter();
                deserialize.Binder = new FirmwareDataBinder();

                return (FirmwareData)deserialize.Deserialize(binary);
            }
        }
    }
}
