/*
 * Loads virtual AML methods into cfu, a holder of four parallel lists, from the public nested
 * types of a plug-in method type and from the ACPI entries in the settings store, then checks them
 * with Caches.ParseArrayHandler. Load drives the sequence: it clears cfu, optionally gathers
 * entries with LoadFromType, merges stored entries by name with MergeEntries keeping the newer
 * timestamp, and validates the result. AML read from types carries a two-byte checksum trailer
 * that StripChecksum verifies and removes and AppendChecksum adds back when ToObjectArray exports.
 * Timestamps use one fixed text format so they can be compared.
 */
namespace DORDEREX
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using NHC_DEFINITION.ฑ.น;
    using NHC_DEFINITION.ฑ.ป;
    using NHC_DEFINITION;
    using Ԯ;

    public static partial class Interop
    {
        public partial class ErrorNotifier
        {
            #region static ErrorNotifier()

            static ErrorNotifier()
            {
                cfu = null;
                // ReportError starts out as ReportVirtualMethodError; being a public field, it can
                // be replaced by callers.
                ReportError = new TableCollection( ReportVirtualMethodError );
            }

            #endregion

            /// <summary>
            /// Null whenever nothing is loaded; Load and Unload reset it, and LoadFromType drops it
            /// again when a checksum fails.
            /// </summary>
            private static __na19c415554c37d02b3dae737 cfu;

            public static TableCollection ReportError;

            /// <summary>
            /// Loads the virtual methods: from the plug-in's method type when fromType is set,
            /// merged with the saved copies, then registered with the driver.
            /// </summary>
            public static void Load( bool fromType )
            {
                cfu = null;
                if( fromType && Acpi.Registry2.TypeFilter.NhcMethodType != null )
                {
                    LoadFromType( Acpi.Registry2.TypeFilter.NhcMethodType );
                }

                // The changed flag from MergeEntries and the result of ValidateEntry are both
                // discarded here.
                bool changed = false;
                MergeEntries( ref changed );
                ValidateEntry();
            }

            public static void Unload()
            {
                cfu = null;
            }

            #region public static object[] ToObjectArray( bool appendChecksum )

            /// <summary>
            /// Returns null when nothing is loaded; otherwise slots 0 to 3 receive cfu.ა, cfu.ბ,
            /// cfu.გ and cfu.დ as references, except that with appendChecksum slot 2 gets a new
            /// list whose arrays are each two bytes longer.
            /// </summary>
            public static object[] ToObjectArray( bool appendChecksum )
            {
                if( cfu != null )
                {
                    object[] inf = new object[ 4 ];
                    inf[ 0 ] = cfu.ა;
                    inf[ 1 ] = cfu.ბ;

                    if( !appendChecksum )
                    {
                        inf[ 2 ] = cfu.გ;
                    }
                    else if( cfu.გ != null )
                    {
                        List<byte[]> data = new List<byte[]>( cfu.გ.Count );

                        for( int i = 0; i < cfu.გ.Count; i++ )
                        {
                            data.Add( AppendChecksum( cfu.გ[ i ] ) );
                        }

                        inf[ 2 ] = data;
                    }
                    else
                    {
                        inf[ 2 ] = null;
                    }

                    inf[ 3 ] = cfu.დ;

                    return inf;
                }

                return null;
            }

            #endregion

            #region public delegate TableCollection

            public delegate void TableCollection( int errorCode );

            #region public static void ReportVirtualMethodError( int errorCode )

            /// <summary>
            /// Codes 3 and 4 select their own message keys; every other code, including 0 or
            /// negatives, falls to the generic add-error key, always with Ӥ.Ԁ.ԉ.Ԋ as the second
            /// argument.
            /// </summary>
            public static void ReportVirtualMethodError( int errorCode )
            {
                switch( errorCode )
                {
                    case 3:
                    {
                        Ӥ.Ԁ.Ԉ( "ERROR_ACPI_AML_VIRTUAL_METHOD_COUNT", Ӥ.Ԁ.ԉ.Ԋ );
                        break;
                    }

                    case 4:
                    {
                        Ӥ.Ԁ.Ԉ( "ERROR_ACPI_AML_VIRTUAL_METHOD_TOO_LARGE", Ӥ.Ԁ.ԉ.Ԋ );
                        break;
                    }

                    default:
                    {
                        Ӥ.Ԁ.Ԉ( "ERROR_ACPI_AML_VIRTUAL_METHOD_ADD", Ӥ.Ԁ.ԉ.Ԋ );
                        break;
                    }
                }
            }

            #endregion

            #endregion

            #region private static bool ValidateEntry()

            /// <summary>
            /// Returns false without calling the parser when nothing is loaded.
            /// </summary>
            private static bool ValidateEntry()
            {
                if( cfu != null )
                {
                    return Caches.ParseArrayHandler( cfu.ა, cfu.გ );
                }

                return false;
            }
            #endregion
            
            #region private static void LoadFromType( System.Type type )

            private static void LoadFromType( System.Type type )
            {
                // A nested type is skipped unless its SourceCode, AMLCode and DateTimeInfo fields
                // can be read through Acpi.FieldReader and SourceCode and AMLCode are non-empty;
                // DateTimeInfo is not checked for emptiness.
                Type[] types = type.GetNestedTypes( BindingFlags.Public );
                if( types == null )
                {
                    return;
                }

                string sourceCode = null;
                string amlCode = null;
                string dateTimeInfo = null;
                byte[] aml = null;
                for( int i = 0; i < types.Length; i++ )
                {
                    sourceCode = null;
                    amlCode = null;
                    dateTimeInfo = null;
                    if( !Acpi.FieldReader.TryReadStringField( "SourceCode", types[ i ], ref sourceCode ) )
                    {
                        continue;
                    }

                    if( !Acpi.FieldReader.TryReadStringField( "AMLCode", types[ i ], ref amlCode ) )
                    {
                        continue;
                    }

                    if( !Acpi.FieldReader.TryReadStringField( "DateTimeInfo", types[ i ], ref dateTimeInfo ) )
                    {
                        continue;
                    }

                    if( sourceCode == null || sourceCode.Length == 0 || amlCode == null || amlCode.Length == 0 )
                    {
                        continue;
                    }

                    if( cfu == null )
                    {
                        // cfu is created before the AML is converted, so a type whose conversion
                        // returns null still leaves an empty holder in place.
                        cfu = new __na19c415554c37d02b3dae737();
                    }

                    aml = Ԯ.Conversions.ԭ.axz( amlCode );
                    if( aml == null )
                    {
                        continue;
                    }

                    // A checksum mismatch ends the whole load: an error naming the type is shown,
                    // cfu is dropped together with entries from earlier types, and the remaining
                    // types are not read.
                    aml = StripChecksum( aml );
                    if( aml == null )
                    {
                        string message = Ӥ.ӫ( "ERROR_ACPI_AML_VIRTUAL_METHOD_ADD" ) + "\r\n\r\n";
                        message += Ӥ.ӫ( "ERROR_ACPI_AML_VIRTUAL_METHOD_CRC_INVALID" ) + " \"" + types[ i ].Name + "\"";
                        Ӥ.Ԁ.Ԉ( message, Ӥ.Ԁ.ԉ.Ӕ );
                        cfu = null;
                        return;
                    }

                    // All four lists grow together, so index i refers to the same method in each
                    // of them.
                    cfu.გ.Add( aml );
                    cfu.ბ.Add( sourceCode );
                    cfu.დ.Add( dateTimeInfo );
                    cfu.ა.Add( types[ i ].Name );
                }
            }
            #endregion

            #region private static void MergeEntries( ref bool changed )

            /// <summary>
            /// Reads the four stored lists for section ACPI; if none exist the loaded set is kept
            /// and nothing is saved. For each stored name that matches a loaded one, the entry with
            /// the older timestamp is removed from its side, the stored survivors are appended, and
            /// the store is rewritten when the loaded side had newer or unmatched entries.
            /// </summary>
            private static void MergeEntries( ref bool changed )
            {
                changed = false;

                System.Collections.Generic.List<string> _ა = null;
                System.Collections.Generic.List<string> _ბ = null;
                System.Collections.Generic.List<byte[]> _გ = null;
                System.Collections.Generic.List<string> _დ = null;

                Application.SettingsStore.LogWriter.cgp( "ACPI", ref _ა, ref _ბ, ref _გ, ref _დ, Application.SettingsStore.ReadMode.Direct );

                if( _ა == null )
                {
                    return;
                }

                bool save = false;

                // With nothing loaded from a type, every stored entry is adopted and no save is
                // triggered.
                if( cfu == null )
                {
                    cfu = new __na19c415554c37d02b3dae737();
                }
                else
                {
                    int matches = 0;
                    // Captured before any removal; if the number of name matches ends up
                    // different, some loaded entry had no stored counterpart and the merged set is
                    // saved.
                    int count = cfu.ა.Count;

                    for( int i = 0; i < _ა.Count; i++ )
                    {
                        for( int j = 0; j < cfu.ა.Count; j++ )
                        {
                            if( cfu.ა[ j ] == _ა[ i ] )
                            {
                                matches++;
                                DateTime current = ParseTimestamp( cfu.დ[ j ] );
                                DateTime stored = ParseTimestamp( _დ[ i ] );

                                // The stored copy is newer, so the loaded entry at j is removed
                                // and the stored one is appended later.
                                if( current < stored )
                                {
                                    changed = true;
                                    cfu.გ.RemoveAt( j );
                                    cfu.დ.RemoveAt( j );
                                    cfu.ა.RemoveAt( j );
                                    cfu.ბ.RemoveAt( j );
                                }
                                else
                                {
                                    // Equal timestamps keep the loaded copy and do not by
                                    // themselves cause a save.
                                    if( current > stored )
                                    {
                                        save = true;
                                    }

                                    _გ.RemoveAt( i );
                                    _დ.RemoveAt( i );
                                    _ა.RemoveAt( i );
                                    _ბ.RemoveAt( i );
                                    // Stepping i back makes the element shifted into slot i be
                                    // examined instead of skipped.
                                    i--;
                                }

                                break;
                            }
                        }
                    }

                    if( matches != count )
                    {
                        save = true;
                    }
                }

                // The stored entries left here either had no loaded match or were newer, and they
                // are appended in stored order after the loaded ones.
                if( _ა.Count > 0 )
                {
                    changed = true;
                    cfu.ა.AddRange( _ა );
                    cfu.ბ.AddRange( _ბ );
                    cfu.გ.AddRange( _გ );
                    cfu.დ.AddRange( _დ );
                }

                if( save )
                {
                    // Written after the newer saved entries are appended, so storage gets the
                    // merged set.
                    Application.SettingsStore.LogWriter.cgr( "ACPI", cfu.ა, cfu.ბ, cfu.გ, cfu.დ, Application.SettingsStore.WriteMode.Direct );
                }
            }
            #endregion

            #region public static byte[] StripChecksum( byte[] data )

            /// <summary>
            /// The last two bytes must be the high then low byte of Crc16.ῂ over the preceding
            /// bytes; the payload comes back without them, so a 10-byte input yields 8 bytes, or
            /// null on mismatch or when the input has two bytes or fewer.
            /// </summary>
            public static byte[] StripChecksum( byte[] data )
            {
                if( data == null || data.Length <= 2 )
                {
                    return null;
                }

                ushort crc = Ԯ.jz.Crc16.ῂ( ref data, data.Length - 2 );
                byte high = ( byte )( crc >> 8 );
                byte low = ( byte )crc;

                if( data[ data.Length - 2 ] == high && data[ data.Length - 1 ] == low )
                {
                    List<byte> B_0 = new List<byte>( data );
                    B_0.RemoveRange( data.Length - 2, 2 );
                    return B_0.ToArray();
                }

                return null;
            }
            #endregion

            #region public static byte[] AppendChecksum( byte[] data )

            /// <summary>
            /// Reverses StripChecksum: copies the data and appends the high then low byte of
            /// Crc16.ῂ over all of it, so a 5-byte input gives 7 bytes; a null input throws when
            /// data.Length is read.
            /// </summary>
            public static byte[] AppendChecksum( byte[] data )
            {
                List<byte> B_0 = new List<byte>( data.Length + 2 );

                B_0.AddRange( data );

                ushort crc = Ԯ.jz.Crc16.ῂ( ref data, data.Length );

                B_0.Add( ( byte )( crc >> 8 ) );
                B_0.Add( ( byte )crc );

                return B_0.ToArray();
            }
            #endregion
            
            #region public static string GetTimestamp()

            /// <summary>
            /// Uses local time and the same format string that ParseTimestamp parses, so its output
            /// compares correctly in MergeEntries.
            /// </summary>
            public static string GetTimestamp()
            {
                DateTime now = DateTime.Now;
                string timestamp = now.ToString( "dd.MM.yyyy-HH:mm:ss" );
                return timestamp;
            }
            #endregion

            #region private static System.DateTime ParseTimestamp( string text )

            private static DateTime ParseTimestamp( string text )
            {
                DateTime result;

                result = new DateTime();
                // The success flag is ignored: null or malformed text leaves DateTime.MinValue, so
                // such entries count as the oldest in MergeEntries.
                DateTime.TryParseExact( text, "dd.MM.yyyy-HH:mm:ss", null, System.Globalization.DateTimeStyles.None, out result );
                return result;
            }
            #endregion

            #region public static class Validator

            public static class Validator
            {
                /// <summary>
                /// Hands caller-supplied name and AML lists to the same Caches.ParseArrayHandler
                /// check that ValidateEntry runs on the loaded set.
                /// </summary>
                public static bool InvokeValidation( List<string> names, List<byte[]> amlCodes )
                {
                    return Caches.ParseArrayHandler( names, amlCodes );
                }
            }
            #endregion
        }
    }
}
