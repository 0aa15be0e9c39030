/*
 * Exposes a static list of device entries to outside callers, copying each DeviceEntry field by
 * field into a freshly built item of the NHC_DEFINITION types. Numeric settings held in static
 * fields are read and written through FieldAccessor, which records the field's numeric type as a
 * DataKind and converts through int or double. The methods that touch Devices first check
 * Acpi.IsLoaded and that Devices is non-null, and return null, -1 or false when either check
 * fails. Writes come in through ApplyValues and ApplyFlags, which unpack a loose argument array
 * and hand the parts to AcpiDevices.
 */
using System;
using NHC_DEFINITION;
using System.Reflection;

namespace DORDEREX
{
public static partial class Interop
{
public partial class Acpi
{

	public static partial class AcpiDevice
	{


		/// <summary>
		/// The Has* flags tell which of the paired values and reflection members mean anything;
		/// BuildItem copies the plain values, the flags and the elements, but none of the FieldInfo
		/// or MethodInfo members.
		/// </summary>
		public class DeviceEntry
		{
			public string Name;
			public string Title;
			public string Key;
			public int Position;
			public bool IsHidden;
			public bool IsActive;
			public bool IsStatic;
			/// <summary>
			/// Read by GetStaticValue only when IsStatic is true, with a null target and a cast to
			/// string, so it must be a static string field.
			/// </summary>
			public FieldInfo StaticField;
			public bool IsNullable;
			public string Format;
			public bool HasRange;
			public bool HasMinimum;
			public FieldInfo MinimumField;
			public bool HasMaximum;
			public FieldInfo MaximumField;
			public bool HasGetter;
			public MethodInfo GetterMethod;
			public bool HasSetter;
			public MethodInfo SetterMethod;
			public bool HasDefault;
			public int DefaultValue;
			public int Maximum;
			public bool HasStep;
			public int Step;
			public MethodInfo StepMethod;
			public bool HasValidator;
			public int Flags;
			public MethodInfo ValidatorMethod;
			public bool HasElements;
			/// <summary>
			/// Walked by BuildItem only when HasElements is true, and every entry's Accessor must
			/// then be non-null.
			/// </summary>
			public ElementEntry[] Elements;
			// The same members under the names other callers use.
			public bool Enabled { get { return IsActive; } set { IsActive = value; } }
			public bool IsEnabled { get { return IsActive; } }
			public bool IsPresent { get { return IsActive; } }
			/// <summary>
			/// Unlike the neighbouring aliases, this one maps to HasRange rather than IsActive.
			/// </summary>
			public bool IsMonitored { get { return HasRange; } }
			public ElementEntry[] Values { get { return Elements; } }
			public string Caption { get { return Title; } }
			public int Period { get { return DefaultValue; } }

			/// <summary>
			/// One sub-value of a device; its current number is read live through Accessor, and
			/// Options is copied out only when HasOptions is true.
			/// </summary>
			public class ElementEntry
			{
			public string Name;
			public string Title;
			public string Key;
			public int Position;
			public FieldAccessor Accessor;
			public string Description;
			public bool IsVisible;
			public bool HasOptions;
			public NhcAttributes Options;
			public FieldAccessor Value { get { return Accessor; } }
			public FieldAccessor Field { get { return Accessor; } }
			public string Caption { get { return Title; } }
			}

		/// <summary>
		/// Reads and writes one static numeric field by reflection, always passing a null target,
		/// so an instance field would make GetValue throw; dataKind picks the exact cast needed to
		/// unbox the stored value.
		/// </summary>
		public class FieldAccessor
		{
			private FieldInfo fieldInfo;
			private DataKind dataKind;

			/// <summary>
			/// Matches the exact type only, so enums, bool, char and nullable types return false
			/// and leave kind as it was.
			/// </summary>
			static public bool TryGetDataKind(Type type, ref DataKind kind)
			{
				if(type == typeof (int))
				{
					kind = DataKind.Int;return true;
				} else
				if(type == typeof (uint))
				{
					kind = DataKind.UInt;return true;
				} else
				if(type == typeof (ushort))
				{
					kind = DataKind.UShort;return true;
				} else
				if(type == typeof (short))
				{
					kind = DataKind.Short;return true;
				} else
				if(type == typeof (sbyte))
				{
					kind = DataKind.SByte;return true;
				} else
				if(type == typeof (byte))
				{
					kind = DataKind.Byte;return true;
				} else
				if(type == typeof (double))
				{
					kind = DataKind.Double;return true;
				} else
				if(type == typeof (decimal))
				{
					kind = DataKind.Decimal;return true;
				} else
				if(type == typeof (float))
				{
					kind = DataKind.Float;return true;
				} else
				if(type == typeof (ulong))
				{
					kind = DataKind.ULong;return true;
				} else
				if(type == typeof (long))
				{
					kind = DataKind.Long;return true;
				}
				return false;
			}

			/// <summary>
			/// Returns null instead of throwing for a null field, an unsupported type or a const; a
			/// static int field gives an Int accessor, while a const int gives null.
			/// </summary>
			static public FieldAccessor Create(FieldInfo field)
			{
				Type type;
				DataKind kind=DataKind.None;

				if(field == null) return null;
				type = field.FieldType;
				if(!TryGetDataKind(type, ref kind)) return null;
				if((field.Attributes & FieldAttributes.Literal) != 0)
					// non-modifiable
					return null;
				return new FieldAccessor(field, kind);
			}

			public FieldAccessor(FieldInfo field_info, DataKind data_type)
			{
				this.fieldInfo = field_info;
				this.dataKind = data_type;
			}

			public string Name
			{
				get
				{
					return fieldInfo == null ? null : fieldInfo.Name;
				}
			}

			/// <summary>
			/// The getter first unboxes to the field's exact type, since unboxing a boxed short
			/// straight to int would throw, then converts, so a double 2.7 comes back as 2; None
			/// falls through to 0.
			/// </summary>
			public int IntValue
			{
				get
				{
					switch(dataKind)
					{
						case DataKind.Double : return (int) (double) fieldInfo.GetValue(null);
						case DataKind.Float : return (int) (float) fieldInfo.GetValue(null);
						case DataKind.Long : return (int) (long) fieldInfo.GetValue(null);
						case DataKind.ULong : return (int) (ulong) fieldInfo.GetValue(null);
						case DataKind.Decimal : return (int) (decimal) fieldInfo.GetValue(null);
						case DataKind.Short : return (short) fieldInfo.GetValue(null);
						case DataKind.UShort : return (ushort) fieldInfo.GetValue(null);
						case DataKind.UInt : return (int) (uint) fieldInfo.GetValue(null);
						case DataKind.Byte : return (byte) fieldInfo.GetValue(null);
						case DataKind.SByte : return (sbyte) fieldInfo.GetValue(null);
						case DataKind.Int : return (int) fieldInfo.GetValue(null);
					}
					return 0;
				}
				// Narrowing casts: 300 written to a Byte field does not keep its value, and the
				// None kind writes nothing.
				set
				{
					switch(dataKind)
					{
						case DataKind.Double : fieldInfo.SetValue(null, (double) value); break;
						case DataKind.Float : fieldInfo.SetValue(null, (float) value); break;
						case DataKind.Long : fieldInfo.SetValue(null, (long) value); break;
						case DataKind.ULong : fieldInfo.SetValue(null, (ulong) value); break;
						case DataKind.Decimal : fieldInfo.SetValue(null, (decimal) value); break;
						case DataKind.Short : fieldInfo.SetValue(null, (short) value); break;
						case DataKind.UShort : fieldInfo.SetValue(null, (ushort) value); break;
						case DataKind.UInt : fieldInfo.SetValue(null, (uint) value); break;
						case DataKind.Byte : fieldInfo.SetValue(null, (byte) value); break;
						case DataKind.SByte : fieldInfo.SetValue(null, (sbyte) value); break;
						case DataKind.Int : fieldInfo.SetValue(null, (int) value); break;
					}
				}
			}

			/// <summary>
			/// Widens every kind to double, so long, ulong or decimal values past 2^53 can lose
			/// precision.
			/// </summary>
			public double NumericValue
			{
				get
				{
					switch(dataKind)
					{
						case DataKind.Double : return (double) (double) fieldInfo.GetValue(null);
						case DataKind.Float : return (double) (float) fieldInfo.GetValue(null);
						case DataKind.Long : return (double) (long) fieldInfo.GetValue(null);
						case DataKind.ULong : return (double) (ulong) fieldInfo.GetValue(null);
						case DataKind.Decimal : return (double) (decimal) fieldInfo.GetValue(null);
						case DataKind.Short : return (double) (short) fieldInfo.GetValue(null);
						case DataKind.UShort : return (double) (ushort) fieldInfo.GetValue(null);
						case DataKind.UInt : return (double) (uint) fieldInfo.GetValue(null);
						case DataKind.Byte : return (double) (byte) fieldInfo.GetValue(null);
						case DataKind.SByte : return (double) (sbyte) fieldInfo.GetValue(null);
						case DataKind.Int : return (double) (int) fieldInfo.GetValue(null);
					}
					return 0;
				}
				// Integer kinds truncate toward zero, so 5.9 stored into an Int field becomes 5;
				// the decimal cast throws OverflowException for NaN or values beyond decimal
				// range.
				set
				{
					switch(dataKind)
					{
						case DataKind.Double : fieldInfo.SetValue(null, (double) value); break;
						case DataKind.Float : fieldInfo.SetValue(null, (float) value); break;
						case DataKind.Long : fieldInfo.SetValue(null, (long) value); break;
						case DataKind.ULong : fieldInfo.SetValue(null, (ulong) value); break;
						case DataKind.Decimal : fieldInfo.SetValue(null, (decimal) value); break;
						case DataKind.Short : fieldInfo.SetValue(null, (short) value); break;
						case DataKind.UShort : fieldInfo.SetValue(null, (ushort) value); break;
						case DataKind.UInt : fieldInfo.SetValue(null, (uint) value); break;
						case DataKind.Byte : fieldInfo.SetValue(null, (byte) value); break;
						case DataKind.SByte : fieldInfo.SetValue(null, (sbyte) value); break;
						case DataKind.Int : fieldInfo.SetValue(null, (int) value); break;
					}
				}
			}

			/// <summary>
			/// None is the starting value in Create; neither property handles it, so getters return
			/// 0 and setters write nothing.
			/// </summary>
			public enum DataKind
			{
				None=0,
				SByte=1,Byte=2,Short=3,UShort=4,Int=5,UInt=6,
				Long=7,ULong=8,Float=9,Double=10,Decimal=11
			};
		}

		public class NhcAttributes
		{
		public bool IsEnabled;
		public MethodInfo Method;
		public double Minimum;
		public double Maximum;
		public double Step;
		/// <summary>
		/// Starts at 1, so an Options object that never sets it copies out a factor of 1 instead of
		/// 0.
		/// </summary>
		public double Scale=1;
		}
		}

		/// <summary>
		/// Populate runs first so the identity fields are filled before being read; the array
		/// always holds six strings: board, system and product maker names, then board, system and
		/// product model names in that order.
		/// </summary>
		static public string[] GetKeyNames()
		{
		SystemInfo.Inventory.HardwareIdentity.Populate();
		return new string[]{SystemInfo.Inventory.HardwareIdentity.BoardIdentity.BoardManufacturer,
			SystemInfo.Inventory.HardwareIdentity.SystemIdentity.SystemManufacturer, SystemInfo.Inventory.HardwareIdentity.ProductIdentity.ProductVendor,
			SystemInfo.Inventory.HardwareIdentity.BoardIdentity.BoardProduct,SystemInfo.Inventory.HardwareIdentity.SystemIdentity.SystemModel, SystemInfo.Inventory.HardwareIdentity.ProductIdentity.ProductName};
		}

		/// <summary>
		/// Present is set from the start; the other bits are added only when Acpi.IsLoaded, and
		/// each of the three inner checks is independent.
		/// </summary>
		static public NHC_DEFINITION.ฑ.ฐ.__n5015569f0fd7101ab9f65840 GetFlags()
		{
		NHC_DEFINITION.ฑ.ฐ.__n5015569f0fd7101ab9f65840 flags = NHC_DEFINITION.ฑ.ฐ.__n5015569f0fd7101ab9f65840.Present;
		if(Acpi.IsLoaded)
		{
			flags |= NHC_DEFINITION.ฑ.ฐ.__n5015569f0fd7101ab9f65840.Loaded;
			if(Acpi.IsEnabled) flags |= NHC_DEFINITION.ฑ.ฐ.__n5015569f0fd7101ab9f65840.Enabled;
			if(AcpiState.IsReady) flags |= NHC_DEFINITION.ฑ.ฐ.__n5015569f0fd7101ab9f65840.StateReady;
			if(AcpiDevices.IsPending) flags |= NHC_DEFINITION.ฑ.ฐ.__n5015569f0fd7101ab9f65840.Pending;
		}
		else flags |= NHC_DEFINITION.ฑ.ฐ.__n5015569f0fd7101ab9f65840.Present;
		return flags;
		}

		/// <summary>
		/// -1 separates "not loaded or no list" from an empty list, which returns 0.
		/// </summary>
		static public int GetCount()
		{
			if(Acpi.IsLoaded && Devices != null) return Devices.Count;
			else return -1;
		}

		/// <summary>
		/// Builds a fresh item per entry, so element values are whatever the static fields hold at
		/// this call; an empty Devices gives an empty array, not null.
		/// </summary>
		static public NHC_DEFINITION.ฑ.ฐ.ฏ[] GetAll()
		{
			NHC_DEFINITION.ฑ.ฐ.ฏ[] items;
			if(Acpi.IsLoaded && Devices != null)
			{
				int i;
				items = new NHC_DEFINITION.ฑ.ฐ.ฏ[Devices.Count];
				for(i=0; i<Devices.Count;i++)
					items[i] = BuildItem(i);
				return items;
			}
			else return null;
		}

		/// <summary>
		/// An out-of-range index gives null rather than an exception.
		/// </summary>
		static public NHC_DEFINITION.ฑ.ฐ.ฏ GetAt(int index)
		{
			if(Acpi.IsLoaded && Devices != null)
				if(index>=0 && index<Devices.Count)
					return BuildItem(index);
			return null;
		}

		/// <summary>
		/// Does no bounds check on index, so callers must check it first.
		/// </summary>
		static NHC_DEFINITION.ฑ.ฐ.ฏ BuildItem(int index)
		{
			NHC_DEFINITION.ฑ.ฐ.ฏ item = new NHC_DEFINITION.ฑ.ฐ.ฏ();
			int i;
			item.ވ = index;
			item.ๅ = new NHC_DEFINITION.ฑ.ฐ.ฏ.ฒ();
			item.ๅ.ӛ = Devices[index].Name;
			item.ๅ.ๆ = Devices[index].Title;
			item.ๅ.ݢ = Devices[index].IsActive;
			item.ๅ.Ⴂ = Devices[index].IsHidden;
			item.ๅ.__nc873c90ed989f8c1a2f9a608 = Devices[index].Key;
			item.ๅ.ԇ = Devices[index].IsNullable;
			item.ๅ.__n28ddf6fa960f948c9f71bf6d = Devices[index].Format;
			item.ๅ.Ⴊ = Devices[index].Flags;
			item.ๅ.Ⴀ = Devices[index].Position;
			item.ๅ.Ⴁ = Devices[index].IsStatic;
			item.ๅ.__n79fa9a1aef31f7f9c5571be1 = Devices[index].Maximum;
			item.ๅ.ไ = Devices[index].DefaultValue;
			item.ๅ.Ⴆ = Devices[index].HasSetter;
			item.ๅ.Ⴉ = Devices[index].HasValidator;
			item.ๅ.Ⴃ = Devices[index].HasMinimum;
			item.ๅ.Ⴄ = Devices[index].HasMaximum;
			item.ๅ.Ⴅ = Devices[index].HasGetter;
			item.ๅ.Ⴇ = Devices[index].HasDefault;
			item.ๅ.Ⴈ = Devices[index].HasStep;
			item.ๅ.Ⴋ = Devices[index].HasElements;

			// Elements must be non-null whenever HasElements is true, or the Length read throws.
			if(item.ๅ.Ⴋ)
			{
				item.ๅ.__n3af242a15d4b9d3bb2e4b13f = new NHC_DEFINITION.ฑ.ฐ.ฏ.ฒ.ณ[Devices[index].Elements.Length];
				for(i=0; i<Devices[index].Elements.Length; i++)
				{
					item.ๅ.__n3af242a15d4b9d3bb2e4b13f[i] = new NHC_DEFINITION.ฑ.ฐ.ฏ.ฒ.ณ();
					item.ๅ.__n3af242a15d4b9d3bb2e4b13f[i].ๆ = Devices[index].Elements[i].Title;
					item.ๅ.__n3af242a15d4b9d3bb2e4b13f[i].__nc873c90ed989f8c1a2f9a608 = Devices[index].Elements[i].Key;
					item.ๅ.__n3af242a15d4b9d3bb2e4b13f[i].Ⴀ = Devices[index].Elements[i].Position;
					item.ๅ.__n3af242a15d4b9d3bb2e4b13f[i].ӛ = Devices[index].Elements[i].Name;
					item.ๅ.__n3af242a15d4b9d3bb2e4b13f[i].__n265cc95bb654081550eb0afc = Devices[index].Elements[i].Description;
					item.ๅ.__n3af242a15d4b9d3bb2e4b13f[i].Ⴍ = Devices[index].Elements[i].HasOptions;
					// Reads the live static field now, converted to double through NumericValue.
					item.ๅ.__n3af242a15d4b9d3bb2e4b13f[i].ӡ = Devices[index].Elements[i].Accessor.NumericValue;
					item.ๅ.__n3af242a15d4b9d3bb2e4b13f[i].Ⴌ = Devices[index].Elements[i].Accessor.Name;
					// Without HasOptions the options member stays unset and Options is never
					// touched.
					if(item.ๅ.__n3af242a15d4b9d3bb2e4b13f[i].Ⴍ)
					{
						item.ๅ.__n3af242a15d4b9d3bb2e4b13f[i].Ⴎ = new NHC_DEFINITION.ฑ.ฐ.ฏ.ฒ.Ⴏ();
						item.ๅ.__n3af242a15d4b9d3bb2e4b13f[i].Ⴎ.Ⴔ = Devices[index].Elements[i].Options.Step;
						item.ๅ.__n3af242a15d4b9d3bb2e4b13f[i].Ⴎ.Ⴒ = Devices[index].Elements[i].Options.Maximum;
						item.ๅ.__n3af242a15d4b9d3bb2e4b13f[i].Ⴎ.Ⴑ = Devices[index].Elements[i].Options.Minimum;
						item.ๅ.__n3af242a15d4b9d3bb2e4b13f[i].Ⴎ.Ⴓ = Devices[index].Elements[i].Options.Scale;
						item.ๅ.__n3af242a15d4b9d3bb2e4b13f[i].Ⴎ.Ⴐ = Devices[index].Elements[i].Options.IsEnabled;
					}
				}
			}
			return item;
		}

		/// <summary>
		/// Returns null when not loaded, when the index is out of range, or when the entry is not
		/// static; for example an entry at index 2 with IsStatic false gives null.
		/// </summary>
		static public string GetStaticValue(int index)
		{
			if(Acpi.IsLoaded && Devices != null)
				if(index>=0 && index<Devices.Count && Devices[index].IsStatic)
					return (string) Devices[index].StaticField.GetValue(null);
			return null;
		}

		/// <summary>
		/// values[0] and values[1] must be boxed ints and values[2] a boxed double; a boxed int at
		/// values[2] throws InvalidCastException because unboxing needs the exact type, and
		/// elements past the third are ignored.
		/// </summary>
		static public bool ApplyValues(object[] values)
		{
			if(Acpi.IsLoaded && Devices != null)
			{
				if(values == null || values.Length < 3)
					return false;
				int index = (int) values[0];
				int i = (int) values[1];
				double value = (double) values[2];
				return AcpiDevices.SetValue2(index, i, value);
			}
			return false;
		}

		/// <summary>
		/// Only values[1] equal to 1 enables, so {4, 0} and {4, 2} both disable entry 4; elements
		/// past the second are ignored.
		/// </summary>
		static public bool ApplyFlags(int[] values)
		{
			if(Acpi.IsLoaded && Devices != null)
			{
				if(values == null || values.Length < 2)
					return false;
				int index = values[0];
				int i = values[1];
				bool enabled=i==1;
				return AcpiDevices.SetEnabled(index, enabled);
			}
			return false;
		}
		}
		}
}
}
