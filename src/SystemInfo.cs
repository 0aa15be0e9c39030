/*
 * Reads board, system and product identity strings from WMI once per process and keeps them in
 * static fields. Each value passes through Conversions.ԭ.aya with '_' and true and is then
 * upper-cased. Populate runs three independent queries and takes only the first row of each. A
 * failing class leaves its two fields null without stopping the others. The values can be read
 * from BoardIdentity, SystemIdentity and ProductIdentity once Populate has run.
 */
using System;
using System.Linq;
using System.Management;
using Conversions = Utilities.Conversions;

namespace DORDEREX
{
    public partial class SystemInfo
    {
        public partial class Inventory
        {
            public static class HardwareIdentity
            {
                /// <summary>
                /// Set at the end of Populate even when all three queries failed, so a failed run
                /// is not repeated by later calls.
                /// </summary>
                public static bool IsPopulated;
                /// <summary>
                /// Returns at once after the first completed run. The upper-casing comes after all
                /// three blocks, so the aya step sees the original case and every value that was
                /// produced ends up upper-case.
                /// </summary>
                public static void Populate()
                {
                    if (IsPopulated)
                    {
                        return;
                    }

                    try
                    {
                        var query0 = new ObjectQuery("select HostingBoard, Manufacturer, Product from Win32_BaseBoard");
                        using (var searcher0 = new ManagementObjectSearcher(query0))
                        using (var results0 = searcher0.Get())
                        using (var enumerator0 = results0.GetEnumerator())
                        {
                            if (enumerator0.MoveNext())
                            {
                                // using var disposes the row object when this block ends; the
                                // enclosing using statements dispose the enumerator, the
                                // collection and the searcher.
                                using var m_leak0 = (ManagementObject)enumerator0.Current;
                                // Convert.ToString turns a missing property into an empty string,
                                // and Trim leaves it empty.
                                BoardIdentity.BoardManufacturer = Convert.ToString(m_leak0["Manufacturer"]).Trim();
                                BoardIdentity.BoardProduct = Convert.ToString(m_leak0["Product"]).Trim();
                                if (BoardIdentity.BoardManufacturer != null)
                                {
                                    BoardIdentity.BoardManufacturer = Conversions.ԭ.aya(BoardIdentity.BoardManufacturer, '_', true);
                                }
                                if (BoardIdentity.BoardProduct != null)
                                {
                                    BoardIdentity.BoardProduct = Conversions.ԭ.aya(BoardIdentity.BoardProduct, '_', true);
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {

                    }

                    try
                    {
                        var query0 = new ObjectQuery("select Manufacturer, Model from Win32_ComputerSystem");
                        using (var searcher0 = new ManagementObjectSearcher(query0))
                        using (var results0 = searcher0.Get())
                        using (var enumerator0 = results0.GetEnumerator())
                        {
                            if (enumerator0.MoveNext())
                            {
                                using var m_leak2 = (ManagementObject)enumerator0.Current;
                                SystemIdentity.SystemManufacturer = Convert.ToString(m_leak2["Manufacturer"]).Trim();
                                SystemIdentity.SystemModel = Convert.ToString(m_leak2["Model"]).Trim();
                                if (SystemIdentity.SystemManufacturer != null)
                                {
                                    SystemIdentity.SystemManufacturer = Conversions.ԭ.aya(SystemIdentity.SystemManufacturer, '_', true);
                                }
                                if (SystemIdentity.SystemModel != null)
                                {
                                    SystemIdentity.SystemModel = Conversions.ԭ.aya(SystemIdentity.SystemModel, '_', true);
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {

                    }

                    try
                    {
                        var query0 = new ObjectQuery("select Name, Vendor from Win32_ComputerSystemProduct");
                        using (var searcher0 = new ManagementObjectSearcher(query0))
                        using (var results0 = searcher0.Get())
                        using (var enumerator0 = results0.GetEnumerator())
                        {
                            if (enumerator0.MoveNext())
                            {
                                using var m_leak3 = (ManagementObject)enumerator0.Current;
                                ProductIdentity.ProductVendor = Convert.ToString(m_leak3["Vendor"]).Trim();
                                ProductIdentity.ProductName = Convert.ToString(m_leak3["Name"]).Trim();
                                if (ProductIdentity.ProductVendor != null)
                                {
                                    ProductIdentity.ProductVendor = Conversions.ԭ.aya(ProductIdentity.ProductVendor, '_', true);
                                }
                                if (ProductIdentity.ProductName != null)
                                {
                                    ProductIdentity.ProductName = Conversions.ԭ.aya(ProductIdentity.ProductName, '_', true);
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {

                    }

                    if (BoardIdentity.BoardManufacturer != null)
                    {
                        BoardIdentity.BoardManufacturer = BoardIdentity.BoardManufacturer.ToUpperInvariant();
                    }
                    if (BoardIdentity.BoardProduct != null)
                    {
                        BoardIdentity.BoardProduct = BoardIdentity.BoardProduct.ToUpperInvariant();
                    }
                    if (SystemIdentity.SystemManufacturer != null)
                    {
                        SystemIdentity.SystemManufacturer = SystemIdentity.SystemManufacturer.ToUpperInvariant();
                    }
                    if (SystemIdentity.SystemModel != null)
                    {
                        SystemIdentity.SystemModel = SystemIdentity.SystemModel.ToUpperInvariant();
                    }
                    if (ProductIdentity.ProductVendor != null)
                    {
                        ProductIdentity.ProductVendor = ProductIdentity.ProductVendor.ToUpperInvariant();
                    }
                    if (ProductIdentity.ProductName != null)
                    {
                        ProductIdentity.ProductName = ProductIdentity.ProductName.ToUpperInvariant();
                    }

                    IsPopulated = true;
                }

                public static class BoardIdentity
                {
                    public static string BoardManufacturer;
                    public static string BoardProduct;
                    /// <summary>
                    /// An explicit static constructor, even an empty one, keeps the type from being
                    /// marked beforefieldinit. The fields stay null until Populate assigns them.
                    /// </summary>
                    static BoardIdentity() { }
                }


                public static class SystemIdentity
                {
                    public static string SystemManufacturer;
                    public static string SystemModel;
                    static SystemIdentity() { }
                }


                public static class ProductIdentity
                {
                    public static string ProductVendor;
                    public static string ProductName;
                    static ProductIdentity() { }
                }

            }
        }
    }
}
