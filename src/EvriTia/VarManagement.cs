/*
 * Persists arbitrary objects with SharpSerializer in its binary mode, either to a file or to a
 * byte array, and reads them back. Save, Load and StreamDeserialize share one static lock, so file
 * writes and every deserialization run one at a time across threads. SerializeToByte takes no
 * lock. EnableLog turns on start and end trace lines on the console.
 */
using System;
using System.IO;
using Polenter.Serialization;
using System.Runtime.Serialization;
using System.Linq;

namespace EvriTia {
    public static class VarManagement {
        public static bool EnableLog { get; set; }
        /// <summary>
        /// Load holds this lock while calling StreamDeserialize, which takes it again. C# locks are
        /// re-entrant, so the same thread does not block itself.
        /// </summary>
        private static object lockFile = new object();
        public static void Save(dynamic Obj, string FileName) {
            lock (lockFile) {
                if(EnableLog)
                    Console.WriteLine("Start VarManagement Save");
                // FileMode.Create truncates any existing file. If serialization throws, the file
                // keeps only what was written before the exception.
                FileStream Writer = new FileStream(FileName, FileMode.Create);
                try {
                    StreamSerialize(Obj, Writer);
                } finally {
                    Writer.Close();
                }
                if(EnableLog)
                    Console.WriteLine("End VarManagement Save");
            }
        }

        public static object Load(string FileName) {
            object RetValue = null;
            lock (lockFile) {
                if(EnableLog)
                    Console.WriteLine("Start VarManagement Load");
                // A missing file is not an error, and Load then returns null.
                if (File.Exists(FileName)) {
                    FileStream Reader = new FileStream(FileName, FileMode.Open);
                    try {
                        RetValue = StreamDeserialize(Reader);
                    } finally {
                        Reader.Close();
                    }
                }
                if(EnableLog)
                    Console.WriteLine("End VarManagement Load");
            }
            return RetValue;
        }
        
        public static dynamic DeserializeFromByte(byte[] buffer) {
            dynamic RetValue = null;
            if(EnableLog)
                Console.WriteLine("Start VarManagement DeserializeFromByte");
            MemoryStream mem = new MemoryStream(buffer);
            try {
                RetValue = StreamDeserialize(mem);
            } finally {
                mem.Close();
            }
            if(EnableLog)
                Console.WriteLine("End VarManagement DeserializeFromByte");
            return RetValue;
        }

        public static byte[] SerializeToByte(object Obj) {
            if(EnableLog)
                Console.WriteLine("Start VarManagement SerializeToByte");
            MemoryStream mem = new MemoryStream();
            try {
                StreamSerialize(Obj, mem);
            } finally {
                mem.Close();
            }
            if(EnableLog)
                Console.WriteLine("End VarManagement SerializeToByte");
            // ToArray still works on a closed MemoryStream, so the buffer can be read here after
            // the finally block has closed it.
            return mem.ToArray();
        }
        private static void StreamSerialize(object Object, Stream stream) {
            if(EnableLog)
                Console.WriteLine("Start VarManagement StreamSerialize");
            // true selects the binary format. StreamDeserialize uses the same setting so that the
            // two stay compatible.
            SharpSerializer mySerializer = new SharpSerializer(true);
            try {
                mySerializer.Serialize(Object, stream);
            } catch (SerializationException e) {
                Console.WriteLine("Failed to serialize. Reason: " + e.Message);
                throw;
            }
            if(EnableLog)
                Console.WriteLine("End VarManagement StreamSerialize");
        }

        public static dynamic StreamDeserialize(Stream stream) {
            dynamic RetValue = null;
            lock (lockFile) {
                if(EnableLog)
                    Console.WriteLine("Start VarManagement StreamDeserialize");
                SharpSerializer mySerializer = new SharpSerializer(true);

                try {
                    RetValue = mySerializer.Deserialize(stream);
                } catch (SerializationException e) {
                    Console.WriteLine("Failed to deserialize. Reason: " + e.Message);
                    throw;
                }
                if(EnableLog)
                    Console.WriteLine("End VarManagement StreamDeserialize");
            }
            return RetValue;
        }
    }
}
