// Stand-in for Polenter.Serialization.SharpSerializer, which no package registry serves for net10.0.
// Only the members that VarManagement calls; the work is handed to Newtonsoft.Json with type names, and the
// type of the object itself on the first line, so Deserialize gives back an object of the type that was serialized.
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace Polenter.Serialization
{
    public class SharpSerializer
    {
        private readonly JsonSerializer serializer = JsonSerializer.Create(new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.All });

        public SharpSerializer(bool binarySerialization)
        {
        }

        public void Serialize(object data, Stream stream)
        {
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false), 4096, true))
            {
                writer.WriteLine(data?.GetType().AssemblyQualifiedName);
                serializer.Serialize(writer, data);
            }
        }

        public object Deserialize(Stream stream)
        {
            using (var text = new StreamReader(stream, Encoding.UTF8, false, 4096, true))
            {
                string type = text.ReadLine();
                return serializer.Deserialize(new JsonTextReader(text), string.IsNullOrEmpty(type) ? null : Type.GetType(type));
            }
        }
    }
}
