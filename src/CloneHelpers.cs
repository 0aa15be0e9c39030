using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security;

namespace DORDEREX
{
    public class CloneHelpers
    {
        public CloneHelpers()
        {
        }

        /// <summary>
        /// Copies reference types by a BinaryFormatter round trip, so the object graph must be
        /// serializable.
        /// </summary>
        public class DeepCopier
        {
            /// <summary> 
            /// 深拷贝对象 
            /// </summary> 
            /// <param name="source">将要复制的对象</param> 
            public static object DeepClone(object source)
            {
                if (source == null)
                {
                    return null;
                }

                Type type = source.GetType();
                // Value types are returned unchanged without serializing.
                if (!type.IsValueType)
                {
                    try
                    {
                        using (MemoryStream stream = new MemoryStream())
                        {
                            BinaryFormatter formatter = new BinaryFormatter();
                            formatter.Serialize(stream, source);
                            // Rewinds the stream so Deserialize reads from the start.
                            stream.Position = 0;

                            return formatter.Deserialize(stream);
                        }
                    }
                    catch
                    {
                        // If serialization fails, the same instance is returned, so the caller may
                        // get a shared reference rather than a copy.
                        return source;
                    }
                }

                return source;
            }
        }
    }
}
