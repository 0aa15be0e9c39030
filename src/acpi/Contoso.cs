// ACPI model of the Contoso Notebook 14 (board NB14): the embedded controller's fan level
// (field FANS) and its temperature sensor (field TMP0, read through a virtual method).
public class Contoso
{
	public class NB14
	{
		public class FAN
		{
			public static string nhc_title = "Fan";
			public static string nhc_static_value = "EC fan";

			public static bool nhc_on_init()
			{
				return ACPI.FIELD.ReadByOffset("\\_SB.PCI0.LPCB.EC0.FANS", ref LEVEL.value, 0, 8);
			}

			// closing hands the fan back to the firmware
			public static bool nhc_on_close()
			{
				return ACPI.FIELD.Write("\\_SB.PCI0.LPCB.EC0.FANS", 0);
			}

			public class LEVEL
			{
				public static int value;

				public class NHC_WRITE
				{
					public static double nhc_minimum_value = 0;
					public static double nhc_maximum_value = 7;
					public static double nhc_default_value = 3;

					public static bool nhc_on_write()
					{
						return ACPI.FIELD.Write("\\_SB.PCI0.LPCB.EC0.FANS", LEVEL.value);
					}
				}
			}
		}

		public class SENSOR
		{
			public static string nhc_title = "EC temperature";
			public static bool nhc_sensor = true;
			public static int nhc_validate_interval = 2000;

			public static bool nhc_on_init()
			{
				return nhc_on_validate();
			}

			public static bool nhc_on_validate()
			{
				return ACPI.METHOD.GetValue("ECTM", ref _TMP.value);
			}

			public class _TMP
			{
				public static int value;
			}
		}

		public class nhcData
		{
			public class nhcMethod
			{
				// a virtual AML method: MethodFlags, then the body; AMLCode ends with its CRC-16
				public class ECTM
				{
					public static string SourceCode = "Method (ECTM, 0) { Return (\\_SB.PCI0.LPCB.EC0.TMP0) }";
					public static string AMLCode = "00A45C2F055F53425F504349304C5043424543305F544D5030763F";
					public static string DateTimeInfo = "13.12.2026-12:00:00";
				}
			}
		}
	}
}
