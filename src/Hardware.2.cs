/*
 * Counts processor packages and cores through the Win32 GetLogicalProcessorInformation call, and
 * builds a FeatureSet of CPUID results described by a vendor-specific XML file. On the processor
 * side, TryGetCpuCounts checks the Windows version, picks a reader by process bitness and tallies
 * the entries it gets back; GetProcessorEntries marshals the native array into
 * LogicalProcessorEntry objects through an explicit-layout struct. On the feature side,
 * LoadFeatureSet opens the XML file, ParseFunctions walks its Standard and Extended Function
 * elements and loads a CpuidResult for each input, and ParseRegisters attaches the four register
 * values and their bit fields to each function.
 */
using NHC_DEFINITION;
using System;
using System.Collections.Generic;
using System.Management;
using System.Security.Cryptography;
using System.Xml;
using System.IO;

using System.Runtime.InteropServices;
using XmlConfigReader = Utilities.XmlTools.XmlConfigReader;

using FeatureFunction = NHC_DEFINITION.FeatureSet.FeatureFunction;
using RegisterInfo = NHC_DEFINITION.FeatureSet.FeatureFunction.RegisterInfo;
using BitFieldInfo = NHC_DEFINITION.FeatureSet.FeatureFunction.RegisterInfo.BitFieldInfo;

namespace DORDEREX {
	public static partial class Hardware {
		public static partial class CpuProbe {
			internal static partial class LogicalProcessorApi {
				/// <summary>
				/// Uses the two-call pattern: the first call, with a null buffer and zero size, is
				/// expected to fail and report the needed byte count in bufferSize, and the second
				/// call fills an array sized from that count. Returns null if the first call
				/// succeeds, if it fails for any other reason, or if the second call fails.
				/// </summary>
				private static List<LogicalProcessorEntry> GetProcessorEntries() {
					// 122 is the Win32 ERROR_INSUFFICIENT_BUFFER code, the only failure that lets
					// the method go on.
					const int insufficientBuffer = 122;
					uint bufferSize = 0;
					ProcessorInfoX64[] buffer = null;
					bool logicalProcessorInformation = GetLogicalProcessorInformation( buffer, ref bufferSize );
					if ( logicalProcessorInformation ) {
						return null;
					}
					int error = Marshal.GetLastWin32Error( );
					if ( error != insufficientBuffer ) {
						return null;
					}
					uint itemSize = (uint)Marshal.SizeOf( typeof( ProcessorInfoX64 ) );
					// Integer division drops any partial entry, and length is recomputed from
					// whole entries so the size passed in matches the array given to the
					// marshaller.
					uint itemCount = bufferSize / itemSize;
					ProcessorInfoX64[] array = new ProcessorInfoX64[ itemCount ];
					uint length = itemCount * itemSize;
					if ( !GetLogicalProcessorInformation( array, ref length ) ) {
						return null;
					}
					List<LogicalProcessorEntry> list = new List<LogicalProcessorEntry>( );
					// Only the relationship, flags and mask of each entry are kept; the cache and
					// node details in the union are dropped.
					for ( int i = 0; i < array.Length; i++ ) {
						ProcessorInfoX64 info = array[ i ];
						list.Add( new LogicalProcessorEntry( info.Relationship, info.Flags, info.ProcessorMask ) );
					}
					return list;
				}
				///<summary>通过WINAPI函数获取 物理CPU数，逻辑CPU数</summary> 
				public static bool TryGetCpuCounts( ref int physical/*物理CPU数*/ , ref int logical/*逻辑CPU数*/ ) {
					List<LogicalProcessorEntry> list;
					// Returns false before Windows XP and on XP below Service Pack 3, leaving
					// physical and logical as the caller passed them.
					if ( OperatingSystemInfo.CurrentVersion < Level.WindowsXP ) {
						return false;
					}
					if ( OperatingSystemInfo.CurrentVersion == Level.WindowsXP && (int)OperatingSystemInfo.ServicePack < 3 ) {
						return false;
					}
					// 32-bit processes read through ReadLogicalProcessors and 64-bit ones through
					// GetProcessorEntries, whose struct places Relationship at offset 8.
					if ( !Is64Bit ) {
						list = ReadLogicalProcessors( );
					} else {
						list = GetProcessorEntries( );
					}
					if ( list == null ) {
						return false;
					}
					// The counts are reset only once a list is in hand. Each package entry adds
					// one to physical and each core entry one to logical, while cache and NUMA
					// entries are ignored; one package with four core entries gives physical 1 and
					// logical 4.
					physical = 0;
					logical = 0;
					using ( List<LogicalProcessorEntry>.Enumerator enumerator = list.GetEnumerator( ) ) {
						while ( enumerator.MoveNext( ) ) {
							LogicalProcessorEntry entry = enumerator.Current;
							if ( entry.Relationship == RelationshipType.RelationProcessorPackage ) {
								physical++;
							} else if ( entry.Relationship == RelationshipType.RelationProcessorCore ) {
								logical++;
							}
						}
					}
					// Both results are raised to at least 1, so an empty list still returns true
					// with 1 and 1.
					if ( physical < 1 ) {
						physical = 1;
					}
					if ( logical < 1 ) {
						logical = 1;
					}
					return true;
				}
				/// <summary>
				/// Read-only holder for the three values kept from each native entry, set once in
				/// the constructor.
				/// </summary>
				private class LogicalProcessorEntry {
					private RelationshipType relationship;
					private byte flags;
					private uint processorMask;
					public LogicalProcessorEntry( RelationshipType relationShip, byte flags, uint processorMask ) {
						relationship = relationShip;
						this.flags = flags;
						this.processorMask = processorMask;
					}
					public RelationshipType Relationship {
						get {
							return relationship;
						}
					}
					public byte Flags {
						get {
							return flags;
						}
					}
					public uint ProcessorMask {
						get {
							return processorMask;
						}
					}
				}
				[StructLayout( LayoutKind.Explicit, CharSet = CharSet.Unicode )]
				internal struct ProcessorInfoX86 {
					[FieldOffset( 0 )]
#pragma warning disable 169
					public uint ProcessorMask;
#pragma warning restore 169
					[FieldOffset( 4 )]
					[MarshalAs( UnmanagedType.U4 )]
#pragma warning disable 169
					public RelationshipType Relationship;
#pragma warning restore 169
					[FieldOffset( 8 )]
#pragma warning disable 169
					public byte Flags;
#pragma warning restore 169
					[FieldOffset( 8 )]
#pragma warning disable 169
					public CacheDescriptor Cache;
#pragma warning restore 169
					[FieldOffset( 8 )]
#pragma warning disable 169
					public uint NodeNumber;
#pragma warning restore 169
					[FieldOffset( 8 )]
#pragma warning disable 169
					public ulong Reserved;
#pragma warning restore 169
					[FieldOffset( 16 )]
#pragma warning disable 169
					public ulong ReservedTail;
#pragma warning restore 169
				}
				/// <summary>
				/// Numbered like the Win32 LOGICAL_PROCESSOR_RELATIONSHIP values, because the
				/// 4-byte Relationship field is compared against these members directly.
				/// </summary>
				internal enum RelationshipType {
					RelationProcessorCore = 0,
					RelationNumaNode = 1,
					RelationCache = 2,
					RelationProcessorPackage = 3,
				}
				/// <summary>
				/// Sequential copy of the native cache descriptor: level, associativity, line size,
				/// total size and cache type. It is read only as part of the union.
				/// </summary>
				[StructLayout( LayoutKind.Sequential, CharSet = CharSet.Unicode )]
				internal struct CacheDescriptor {
#pragma warning disable 169
					private byte level;
#pragma warning restore 169
#pragma warning disable 169
					private byte associativity;
#pragma warning restore 169
#pragma warning disable 169
					private ushort lineSize;
#pragma warning restore 169
#pragma warning disable 169
					private uint size;
#pragma warning restore 169
					[MarshalAs( UnmanagedType.U4 )]
#pragma warning disable 169
					private CacheType cacheType;
#pragma warning restore 169
				}
				/// <summary>
				/// Numbered like the Win32 PROCESSOR_CACHE_TYPE values so that the 4-byte cacheType
				/// field maps straight onto them.
				/// </summary>
				internal enum CacheType {
					CacheUnified = 0,
					CacheInstruction = 1,
					CacheData = 2,
					CacheTrace = 3,
				}
				/// <summary>
				/// The same union shifted for an 8-byte pointer slot: ProcessorMask reads the low 4
				/// bytes at offset 0, Relationship sits at 8, and the union members start at 12.
				/// </summary>
				[StructLayout( LayoutKind.Explicit, CharSet = CharSet.Unicode )]
				internal struct ProcessorInfoX64 {
					[FieldOffset( 0 )]
#pragma warning disable 169
					public uint ProcessorMask;
#pragma warning restore 169
					[FieldOffset( 8 )]
					[MarshalAs( UnmanagedType.U4 )]
#pragma warning disable 169
					public RelationshipType Relationship;
#pragma warning restore 169
					[FieldOffset( 12 )]
#pragma warning disable 169
					public byte Flags;
#pragma warning restore 169
					[FieldOffset( 12 )]
#pragma warning disable 169
					public CacheDescriptor Cache;
#pragma warning restore 169
					[FieldOffset( 12 )]
#pragma warning disable 169
					public uint NodeNumber;
#pragma warning restore 169
					[FieldOffset( 12 )]
#pragma warning disable 169
					public ulong Reserved;
#pragma warning restore 169
					[FieldOffset( 20 )]
#pragma warning disable 169
					public ulong ReservedTail;
#pragma warning restore 169
				}
			}
			public static partial class BitParsing {
				public static FeatureSet LoadFeatureSet() {
					// With a zero Vendor no file is looked up and null is returned.
					if ( Cpu2.Identity.Vendor != 0 ) {
						string rootName = Cpu2.Identity.GetVendorName( Cpu2.Identity.Vendor ) + "_features";
						// The path is built by plain concatenation, so Host.Label must already end
						// with a separator for the file to be found; the file's root element must
						// carry the same name as rootName.
						string fileName = Host.Label + "cpu\\" + rootName + ".xml";
						if ( File.Exists( fileName ) ) {
							FeatureSet featureSet = null;
							XmlConfigReader config = new XmlConfigReader( );
							bool opened = config.Open( fileName, rootName );
							if ( opened ) {
								featureSet = ParseFunctions( config );
							}
							// Close runs whether or not Open succeeded. A failed Open, or a file
							// from which no function loads, returns null.
							config.Close( );
							return featureSet;
						}
					}
					return null;
				}
				private static FeatureSet ParseFunctions( XmlConfigReader config ) {
					FeatureSet featureSet = null;
					// Pass 1 reads CPUID/Standard and pass 2 reads CPUID/Extended. The pass number
					// is cast straight to FunctionKind, so Standard functions get kind 1 and
					// Extended functions kind 2.
					for ( int section = 1; section <= 2; section++ ) {
						string path = section == 1 ? "CPUID/Standard" : "CPUID/Extended";
						int index = 0;
						while ( true ) {
							XmlNode functionNode = null;
							// Function elements are read by index until one lacks an input
							// attribute, which ends the section.
							string input = config.GetAttribute( path, "Function", "input", index, ref functionNode );
							if ( input == null ) {
								break;
							}
							int repeat = 0;
							// The repeat count is read only on the first pass, and every pass
							// reloads the same input. If repeadTimes resolves to 3, the passes see
							// repeat as 3, 2 and 1 after loading, which adds three functions. With
							// no attribute, or with a result of 0 or 1, there is exactly one pass.
							do {
								uint inputValue = BitRangeParser.ParseNumber( input );
								CpuidResult cpuidResult = new CpuidResult( );
								// When Load fails nothing is added and repeat stays 0, so the do
								// loop ends after that pass.
								if ( cpuidResult.Load( inputValue ) ) {
									FeatureFunction function = new FeatureFunction( );
									function.Input = input;
									function.Kind = (FeatureFunction.FunctionKind)section;
									ParseRegisters( ref function.Registers, config, functionNode, cpuidResult );
									if ( repeat == 0 ) {
										// The attribute name is spelled repeadTimes, and the XML
										// must use the same spelling.
										string repeatTimes = config.GetAttribute( path, "Function", "repeadTimes", index, ref functionNode );
										if ( repeatTimes != null ) {
											repeat = BitRangeParser.ResolveRegisterBits( repeatTimes, cpuidResult );
										}
									}
									if ( featureSet == null ) {
										// The set is created lazily, so it stays null until at
										// least one function loads.
										featureSet = new FeatureSet( );
									}
									featureSet.Functions.Add( function );
								}
								repeat--;
							} while ( repeat > 0 );
							index++;
						}
					}
					return featureSet;
				}
				/// <summary>
				/// Appends up to four RegisterInfo entries to the function's list, creating the
				/// list on the first one. The ValueDecode nodes collected first are handed to
				/// ReadBitFields for every register.
				/// </summary>
				private static void ParseRegisters( ref List<RegisterInfo> oldRegister, XmlConfigReader config, XmlNode funcNode, CpuidResult cpuidResult ) {
					List<string> decodeIds = null;
					List<XmlNode> decodeNodes = null;
					int index = 0;
					while ( true ) {
						XmlNode decodeNode = null;
						// ValueDecode children are collected by index until one has no id. If none
						// exist, both lists stay null.
						string decodeId = config.GetAttribute( funcNode, (string)null, "ValueDecode", "id", index, ref decodeNode );
						if ( decodeId == null ) {
							break;
						}
						if ( decodeIds == null ) {
							decodeIds = new List<string>( 0 );
							decodeNodes = new List<XmlNode>( 0 );
						}
						decodeIds.Add( decodeId );
						decodeNodes.Add( decodeNode );
						index++;
					}
					XmlNode registerNode = null;
					List<BitFieldInfo> bitFields;

					// A register is included only when its element has an info attribute. Value is
					// the decimal form and HexValue the unpadded lowercase hex form, so a word of
					// 10 gives "10" and "0xa".
					string eaxInfo = config.GetAttribute( funcNode, (string)null, "EAX", "info", 0, ref registerNode );
					if ( eaxInfo != null ) {
						RegisterInfo eax = new RegisterInfo( );
						eax.Info = eaxInfo;
						eax.Kind = RegisterInfo.RegisterKind.Eax;
						eax.Value = cpuidResult.FirstWord.ToString( );
						eax.HexValue = "0x" + cpuidResult.FirstWord.ToString( "x" );
						bitFields = ReadBitFields( config, registerNode, cpuidResult.FirstWord, decodeIds, decodeNodes );
						// A null result from ReadBitFields leaves whatever BitFields the new
						// RegisterInfo already holds.
						if ( bitFields != null ) {
							eax.BitFields = bitFields;
						}
						if ( oldRegister == null ) {
							oldRegister = new List<RegisterInfo>( );
						}
						oldRegister.Add( eax );
					}

					// EBX, ECX and EDX repeat these steps with SecondWord, ThirdWord and
					// FourthWord, so the list always holds registers in the order EAX, EBX, ECX,
					// EDX, skipping any without info.
					string ebxInfo = config.GetAttribute( funcNode, (string)null, "EBX", "info", 0, ref registerNode );
					if ( ebxInfo != null ) {
						RegisterInfo ebx = new RegisterInfo( );
						ebx.Info = ebxInfo;
						ebx.Kind = RegisterInfo.RegisterKind.Ebx;
						ebx.Value = cpuidResult.SecondWord.ToString( );
						ebx.HexValue = "0x" + cpuidResult.SecondWord.ToString( "x" );
						bitFields = ReadBitFields( config, registerNode, cpuidResult.SecondWord, decodeIds, decodeNodes );
						if ( bitFields != null ) {
							ebx.BitFields = bitFields;
						}
						if ( oldRegister == null ) {
							oldRegister = new List<RegisterInfo>( );
						}
						oldRegister.Add( ebx );
					}

					string ecxInfo = config.GetAttribute( funcNode, (string)null, "ECX", "info", 0, ref registerNode );
					if ( ecxInfo != null ) {
						RegisterInfo ecx = new RegisterInfo( );
						ecx.Info = ecxInfo;
						ecx.Kind = RegisterInfo.RegisterKind.Ecx;
						ecx.Value = cpuidResult.ThirdWord.ToString( );
						ecx.HexValue = "0x" + cpuidResult.ThirdWord.ToString( "x" );
						bitFields = ReadBitFields( config, registerNode, cpuidResult.ThirdWord, decodeIds, decodeNodes );
						if ( bitFields != null ) {
							ecx.BitFields = bitFields;
						}
						if ( oldRegister == null ) {
							oldRegister = new List<RegisterInfo>( );
						}
						oldRegister.Add( ecx );
					}

					string edxInfo = config.GetAttribute( funcNode, (string)null, "EDX", "info", 0, ref registerNode );
					if ( edxInfo != null ) {
						RegisterInfo edx = new RegisterInfo( );
						edx.Info = edxInfo;
						edx.Kind = RegisterInfo.RegisterKind.Edx;
						edx.Value = cpuidResult.FourthWord.ToString( );
						edx.HexValue = "0x" + cpuidResult.FourthWord.ToString( "x" );
						bitFields = ReadBitFields( config, registerNode, cpuidResult.FourthWord, decodeIds, decodeNodes );
						if ( bitFields != null ) {
							edx.BitFields = bitFields;
						}
						if ( oldRegister == null ) {
							oldRegister = new List<RegisterInfo>( );
						}
						oldRegister.Add( edx );
					}
				}
			}
		}
	}
}
