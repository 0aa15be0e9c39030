using System;
using System.Collections.Generic;
using System.Reflection;
using DORDEREX;
using Xunit;
using SpeedState = NHC_DEFINITION.__ne4447b5aaba5f6352e2d3c5a;
using Schemes = NHC_DEFINITION.ภ.ฟ;
using SettingRecord = NHC_DEFINITION.ภ.ม;
using LimitId = NHC_DEFINITION.ภ.__nbd48601dfb3264c5647c5b03.ၑ.__ndc0092dd4ec3de88606c2d81;

/// <summary>
/// Power schemes (XP processor policy, Vista/7, later versions) and the power profiles. The
/// Vista/7 and later paths are taken by setting the detected Windows version; the profiles are
/// behind the registration flag, which each test sets and sets back.
/// </summary>
public class PowerTests
{
	const string Balanced = "381b4222-f694-41f0-9685-ff5bb260df2e";
	const string HighPerformance = "8c5e7fda-e8bf-4a96-9a85-a6e23a8c635c";
	const string PowerSaver = "a1841308-3541-4fab-bc81-f71556f20b4a";

	static void WithVersion(int version, Action action)
	{
		FieldInfo field = typeof(OperatingSystemInfo).GetField("detectedVersion", BindingFlags.NonPublic | BindingFlags.Static);
		object saved = field.GetValue(null);
		Session.Start();
		field.SetValue(null, Enum.ToObject(typeof(Level), version));
		try { action(); }
		finally { field.SetValue(null, saved); }
	}

	static void WithProfiles(Action action, params string[] names)
	{
		List<string> saved = Application.SettingsStore.ProfileManager.ProfileStore.Profiles;
		Session.Start();
		Application.SettingsStore.ProfileManager.ProfileStore.Profiles = new List<string>(names);
		PowerSettings.flagObserver(false);
		try { action(); }
		finally
		{
			PowerSettings.flagObserver(true);
			Application.SettingsStore.ProfileManager.ProfileStore.Profiles = saved;
		}
	}

	static SpeedState Speeds()
	{
		return (SpeedState)Session.Menu(Bridges.MenuCommand.Menu023);
	}

	static void ActivateScheme(string guid)
	{
		Assert.Equal(0u, NativeMethods.PowerApi.PowerSetActiveScheme(IntPtr.Zero, new Guid(guid).ToByteArray()));
	}

	static NativeMethods.ad.ae ReadPolicy(out uint scheme)
	{
		NativeMethods.ad.ae policy = new NativeMethods.ad.ae();
		scheme = 0;
		Assert.True(NativeMethods.ad.GetActivePwrScheme(ref scheme));
		Assert.True(NativeMethods.ad.ReadProcessorPwrScheme(scheme, ref policy));
		return policy;
	}

	[Fact]
	public void XpPathWritesTheSpeedsIntoTheActivePolicy()
	{
		Session.State(Bridges.StateCommand.ValidateProcessorSpeed, new object[] { 1, 2 });

		uint scheme;
		NativeMethods.ad.ae policy = ReadPolicy(out scheme);
		Assert.Equal(1, policy.wy.xb);
		Assert.Equal(2, policy.wz.xb);

		Session.Signal(Bridges.PlayerCommand.RefreshScheme);
		SpeedState state = Speeds();
		Assert.True(state.ی);
		Assert.Equal(1, (int)state.__n04434f8ee512dd98b83ed8a7);
		Assert.Equal(2, (int)state.__nf13206c675faab697b9fcb3c);
	}

	[Fact]
	public void XpPathPutsTheSavedSpeedsBackWhileCheckingIsOn()
	{
		Session.State(Bridges.StateCommand.SetSpeedCheckEnabled, true);
		try
		{
			Session.State(Bridges.StateCommand.ValidateProcessorSpeed, new object[] { 3, 0 });
			Assert.Equal(3, Application.SettingsStore.ReadInt("ProcessorControl", null, "ProcessorSpeedOnline", -1, -1, 9, Application.SettingsStore.ReadMode.Direct));

			// Another program changes the policy; the refresh puts the saved speeds back.
			uint scheme;
			NativeMethods.ad.ae policy = ReadPolicy(out scheme);
			policy.wy.xb = 1;
			policy.wz.xb = 1;
			Assert.True(NativeMethods.ad.WriteProcessorPwrScheme(scheme, ref policy));

			Session.Signal(Bridges.PlayerCommand.RefreshScheme);
			policy = ReadPolicy(out scheme);
			Assert.Equal(3, policy.wy.xb);
			Assert.Equal(0, policy.wz.xb);
		}
		finally
		{
			Session.State(Bridges.StateCommand.SetSpeedCheckEnabled, false);
		}
	}

	[Fact]
	public void VistaPathMapsTheActiveSchemeToLevels()
	{
		WithVersion(4, () =>
		{
			try
			{
				Session.Signal(Bridges.PlayerCommand.ResetScheme);
				SpeedState state = Speeds();
				Assert.True(state.ی);
				Assert.Equal(3, (int)state.__n04434f8ee512dd98b83ed8a7);
				Assert.Equal(3, (int)state.__nf13206c675faab697b9fcb3c);

				ActivateScheme(PowerSaver);
				Session.Signal(Bridges.PlayerCommand.RefreshScheme);
				state = Speeds();
				Assert.Equal(1, (int)state.__n04434f8ee512dd98b83ed8a7);
				Assert.Equal(2, (int)state.__nf13206c675faab697b9fcb3c);

				// After a power event the state follows a scheme that became active meanwhile.
				ActivateScheme(HighPerformance);
				CodecHost.PowerDispatcher.SaveScheme();
				Assert.Equal(0, (int)Speeds().__n04434f8ee512dd98b83ed8a7);
			}
			finally
			{
				ActivateScheme(Balanced);
			}
		});
	}

	static Schemes LoadLaterPath()
	{
		RegistrySeed.Seeder.Seed(Session.Folder + "machine");
		CodecHost.PowerDispatcher.Initialize();
		return (Schemes)Session.Menu(Bridges.MenuCommand.PowerSchemes);
	}

	static int IndexOf(Schemes schemes, string guid)
	{
		return schemes.__nb23f9a7664f6aa6e3b4cc43e.FindIndex(s => s.ࡩ == guid);
	}

	static void WriteDc(int index, int increase, int decrease, int minimum, int maximum)
	{
		int[] values = { increase, decrease, minimum, maximum };
		LimitId[] ids = { LimitId.Item1, LimitId.Item2, LimitId.Item8, LimitId.Item9 };
		for (int i = 0; i < ids.Length; i++)
			Session.State(Bridges.StateCommand.SetPowerScheme, new SettingRecord { ވ = index, __na4a50093e7f0a57bb651499f = NHC_DEFINITION.ภ.ၹ.Dc, ၵ = ids[i], ӡ = values[i] });
	}

	[Fact]
	public void LaterPathReadsTheSchemesAndWritesDcAlone()
	{
		WithVersion(5, () =>
		{
			Schemes schemes = LoadLaterPath();
			Assert.Equal(3, schemes.__nb23f9a7664f6aa6e3b4cc43e.Count);
			int balanced = IndexOf(schemes, Balanced);
			Assert.Equal(balanced, schemes.__n8576b98953eada9d854c97dd);
			Assert.Equal("Balanced", schemes.__nb23f9a7664f6aa6e3b4cc43e[balanced].Ա);
			// No name from the scheme API: the registry's indirect strings are resolved.
			Assert.Equal("Power saver", schemes.__nb23f9a7664f6aa6e3b4cc43e[IndexOf(schemes, PowerSaver)].Ա);
			Assert.Equal("Saves energy by reducing your computer's performance where possible.", schemes.__nb23f9a7664f6aa6e3b4cc43e[IndexOf(schemes, PowerSaver)].ଊ);
			Assert.Equal(NHC_DEFINITION.ภ.__nbd48601dfb3264c5647c5b03.ၰ.ཏ.Level2, schemes.__nb23f9a7664f6aa6e3b4cc43e[IndexOf(schemes, HighPerformance)].ၐ.__n35e01c9749a579ffcbef968f);

			SpeedState state = Speeds();
			Assert.Equal(3, (int)state.__n04434f8ee512dd98b83ed8a7);
			Assert.Equal(3, (int)state.__nf13206c675faab697b9fcb3c);

			WriteDc(balanced, 20, 5, 100, 100);
			try
			{
				Session.Menu(Bridges.MenuCommand.PowerSchemes);
				state = Speeds();
				Assert.Equal(3, (int)state.__n04434f8ee512dd98b83ed8a7);
				Assert.Equal(0, (int)state.__nf13206c675faab697b9fcb3c);
			}
			finally
			{
				WriteDc(balanced, 60, 30, 5, 100);
			}
		});
	}

	[Fact]
	public void LaterPathActivatesASchemeByIndex()
	{
		WithVersion(5, () =>
		{
			Schemes schemes = LoadLaterPath();
			try
			{
				Session.State(Bridges.StateCommand.ActivatePowerScheme, IndexOf(schemes, HighPerformance));
				Assert.Equal(0, (int)Speeds().__n04434f8ee512dd98b83ed8a7);
				Assert.False(HookController.TryDispatchValue(Bridges.StateCommand.ActivatePowerScheme, schemes.__nb23f9a7664f6aa6e3b4cc43e.Count));
			}
			finally
			{
				ActivateScheme(Balanced);
			}
		});
	}

	[Fact]
	public void LaterPathFollowsTheProfileLinkedToTheActiveScheme()
	{
		WithVersion(5, () =>
		{
			LoadLaterPath();
			PowerSettings.flagObserver(true);
			Assert.False(HookController.TryDispatchValue(Bridges.StateCommand.SetSchemeProfileIndex, 1));

			WithProfiles(() =>
			{
				Application.SettingsStore.ProfileManager.SetProfileIndex(0, true);
				TestHost.Received.Clear();
				Session.State(Bridges.StateCommand.SetSchemeProfileIndex, 1);

				CodecHost.PowerDispatcher.SaveScheme();
				Assert.Equal(1, Application.SettingsStore.ProfileManager.GetProfileIndex());
				Assert.Contains("Post DischargingPowerScheme", TestHost.Received);

				// A profile that is removed unlinks the scheme.
				Application.SettingsStore.ProfileManager.ProfileStore.Profiles.RemoveAt(1);
				PowerSettings.ApplyAll();
				Schemes schemes = (Schemes)Session.Menu(Bridges.MenuCommand.PowerSchemes);
				Assert.Equal(-1, schemes.__nb23f9a7664f6aa6e3b4cc43e[schemes.__n8576b98953eada9d854c97dd].__n8838498c0745cf794d13df22);
			}, "A", "B");
		});
	}

	[Fact]
	public void ProfilesSwitchOnlyBehindTheFlag()
	{
		Session.Start();
		List<string> saved = Application.SettingsStore.ProfileManager.ProfileStore.Profiles;
		Application.SettingsStore.ProfileManager.ProfileStore.Profiles = new List<string> { "A", "B", "C" };
		try
		{
			Application.SettingsStore.ProfileManager.SetProfileIndex(0, true);
			TestHost.Received.Clear();
			PowerSettings.ApplyProfile(2);
			Assert.Equal(0, Application.SettingsStore.ProfileManager.GetProfileIndex());
			Assert.DoesNotContain("Post DischargingPowerScheme", TestHost.Received);
		}
		finally
		{
			Application.SettingsStore.ProfileManager.ProfileStore.Profiles = saved;
		}

		WithProfiles(() =>
		{
			PowerSettings.ApplyProfile(2);
			Assert.Equal(2, PowerSettings.ActiveProfileIndex);
			Assert.Contains("Post DischargingPowerScheme", TestHost.Received);

			PowerSettings.ApplyProfile(3);
			Assert.Equal(2, PowerSettings.ActiveProfileIndex);
		}, "A", "B", "C");
	}

	[Fact]
	public void SupplyProfileFollowsThePowerSource()
	{
		WithProfiles(() =>
		{
			Application.SettingsStore.ProfileManager.SetProfileIndex(0, true);
			PowerSettings.PowerSupplyProfile.WriteValues(new int[] { 1, 2, 1 });
			PowerSettings.ApplySupplyProfile();
			Assert.Equal(Monitor2.CurrentMode == NHC_DEFINITION.Power.PowerSource.AC ? 2 : 1, PowerSettings.ActiveProfileIndex);
		}, "A", "B", "C");
	}

	[Fact]
	public void ApplyAllBoundsTheStoredProfileIndexes()
	{
		WithProfiles(() =>
		{
			PowerSettings.PowerSupplyProfile.WriteValues(new int[] { 1, 2, 1 });
			PowerSettings.UserIdleProfile.WriteValues(new int[] { 1, 20, 2 });
			Application.SettingsStore.ProfileManager.ProfileStore.Profiles.RemoveAt(2);

			PowerSettings.ApplyAll();
			Assert.Equal(new int[] { 1, 0, 1 }, PowerSettings.PowerSupplyProfile.ReadValues());
			Assert.Equal(new int[] { 1, 20, 0 }, PowerSettings.UserIdleProfile.ReadValues());
		}, "A", "B", "C");
	}
}
