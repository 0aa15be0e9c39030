using System.Collections.Generic;

namespace DORDEREX
{
    public static partial class Interop
    {
        public partial class Caches
        {
            /// <summary>
            /// Package paths ("1.0.2": element 1, in it element 0, in that element 2) and the
            /// PACKAGE.Read/Write calls of the plug-in on namespace packages.
            /// </summary>
            public class Encoder
            {
                /// <summary>
                /// The indices of a package path, or null when a part is not a number.
                /// </summary>
                public static uint[] ParseVersionNumbers(string text)
                {
                    if (text == null || text.Length == 0)
                        return null;

                    string[] parts = text.Split('.');
                    uint[] indices = new uint[parts.Length];
                    for (int i = 0; i < parts.Length; i++)
                    {
                        if (!uint.TryParse(parts[i], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out indices[i]))
                            return null;
                    }
                    return indices;
                }

                public static bool TryResolve(string name, string path, ref int value)
                {
                    uint id = 0u;
                    uint[] indices = ParseVersionNumbers(path);
                    if (indices == null || !TryResolvePackageId(name, ref id))
                        return false;
                    return Interop.AcpiNative.AccessPackage(id, indices, false, ref value);
                }

                public static bool TryResolveAt(string name, string path, int value)
                {
                    uint id = 0u;
                    uint[] indices = ParseVersionNumbers(path);
                    if (indices == null || !TryResolvePackageId(name, ref id))
                        return false;
                    return Interop.AcpiNative.AccessPackage(id, indices, true, ref value);
                }

                // As in ByteCache and IntCache: one id per name, 0 for a name that was not found.
                private static bool TryResolvePackageId(string name, ref uint id)
                {
                    if (name == null || name.Length == 0)
                        return false;

                    int index = packageKeys.IndexOf(name);
                    if (index != -1)
                    {
                        id = packageIds[index];
                        return id != 0u;
                    }

                    bool hasChildren = false;
                    bool found = false;
                    uint type = 0u;
                    bool sent = Interop.AcpiNative.SendBufferedArray(Interop.Caches.ArrayHelpers.EncodeName(name), ref hasChildren, ref type, ref found, ref id);
                    packageKeys.Add(name);
                    packageIds.Add(sent && found ? id : 0u);
                    return sent && found;
                }

                private static List<string> packageKeys = new List<string>();
                private static List<uint> packageIds = new List<uint>();
            }
        }
    }
}
