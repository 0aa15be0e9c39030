using System;
using System.Collections.Generic;

// The power-scheme data types CodecHost and PowerSettings share with the host: the processor
// speed policy, the XP processor state, the scheme list of the later path and the scheme state
// posted after a profile change.
namespace NHC_DEFINITION
{
    /// <summary>
    /// A processor speed policy, 0..3. On XP it is the DynamicThrottle byte of the processor
    /// power policy; the later paths map their scheme values onto the same levels.
    /// </summary>
    public enum __n92c6e8f2f3363e6afdd2ef58 : byte
    {
        None = 0, Constant = 1, Degrade = 2, Adaptive = 3
    }

    /// <summary>
    /// The speed state Menu023 returns: whether the path is active, then the mains (AC) and
    /// battery (DC) policy.
    /// </summary>
    [Serializable]
    public class __ne4447b5aaba5f6352e2d3c5a
    {
        public bool ی;
        public __n92c6e8f2f3363e6afdd2ef58 __n04434f8ee512dd98b83ed8a7;
        public __n92c6e8f2f3363e6afdd2ef58 __nf13206c675faab697b9fcb3c;
    }

    public static class ผ
    {
        /// <summary>
        /// The XP path's state: whether the user may write the scheme, the mains and battery
        /// policies, and whether the saved speeds are checked and kept.
        /// </summary>
        [Serializable]
        public class __n5015569f0fd7101ab9f65840
        {
            public bool __n1e27af21e3a69c8f782c1401;
            public __n92c6e8f2f3363e6afdd2ef58 __n04434f8ee512dd98b83ed8a7;
            public __n92c6e8f2f3363e6afdd2ef58 __nf13206c675faab697b9fcb3c;
            public bool __n5c84838eda61ed4206d386f6;
        }
    }

    public static class ภ
    {
        public enum ၹ { Ac, Dc }

        /// <summary>
        /// The power schemes: the list, the active and default index, the default scheme GUID
        /// (Default subtree) and the active scheme GUID (user subtree).
        /// </summary>
        [Serializable]
        public class ฟ
        {
            public List<__nbd48601dfb3264c5647c5b03> __nb23f9a7664f6aa6e3b4cc43e = new List<__nbd48601dfb3264c5647c5b03>();
            public int __n8576b98953eada9d854c97dd;
            public int __n00d662414eb5c8cf2f5eae64;
            public string __n248e65c27d1c9a38c9f5e8fa;
            public string __nbaf77508ba4557ad59edc966;
        }

        /// <summary>
        /// One power scheme: its GUID (text and bytes), its settings id, name and description,
        /// the profile index linked to it, whether its settings are loaded, and its processor
        /// settings for AC and DC in four blocks.
        /// </summary>
        [Serializable]
        public class __nbd48601dfb3264c5647c5b03
        {
            public string ࡩ;
            public byte[] ဿ;
            public string __n17b0d1b810d948c5084edfa2;
            public string Ա;
            public string ଊ;
            public int __n8838498c0745cf794d13df22 = -1;
            public bool __nb9a96eb48f41798907317fc5;

            public ၑ __n5b75dd8e96dcf4a44a42725c = new ၑ();
            public ၑ __nc2212432344418da12f9fcea = new ၑ();
            public ၚ __n4f6b9b8419ceb92034d4dfbe = new ၚ();
            public ၚ __nff3eed8b6dcba667801a469f = new ၚ();
            public __ndea763d89defa043c743da8b __n86b34d30cfee5ae0e0923b88 = new __ndea763d89defa043c743da8b();
            public __ndea763d89defa043c743da8b __n4cd7e5b3c509569d2d42b44f = new __ndea763d89defa043c743da8b();
            public ၰ __nc14e9d73ad6cb7fde6e9b7f1 = new ၰ();
            public ၰ ၐ = new ၰ();

            /// <summary>
            /// Processor performance: increase and decrease threshold, ..., minimum and maximum
            /// processor state (Item1, Item2, Item8, Item9).
            /// </summary>
            [Serializable]
            public class ၑ
            {
                public enum __ndc0092dd4ec3de88606c2d81 { None, Item1, Item2, Item3, Item4, Item5, Item6, Item7, Item8, Item9, Item10, Item11, Item12 }

                public int ၒ;
                public int ၓ;
                public bool ၔ;
                public ၰ.ཏ ཎ;
                public ၰ.ཏ ཌྷ;
                public int ၕ;
                public int __nebb45d0beea55d4022d10f4c;
                public int __nf87ee76de2f050cc0459c995;
                public int __n007ebae757dbff50fbbfc16a;
                public int ཉ;
                public int __ndf57247e45bf00bf260aa5d1;
                public int __n6ea16175625be1703a5eebc3;
            }

            /// <summary>
            /// Processor core parking.
            /// </summary>
            [Serializable]
            public class ၚ
            {
                public enum __ndc0092dd4ec3de88606c2d81 { None, Item1, Item2, Item3, Item4, Item5, Item6, Item7, Item8, Item9, Item10, Item11, Item12, Item13, Item14, Item15, Item16, Item17 }

                public int ၒ;
                public int ၓ;
                public int ၛ;
                public ၰ.ཏ ཌྷ;
                public ၰ.ཏ ཎ;
                public int ၜ;
                public int ၝ;
                public int __ndf57247e45bf00bf260aa5d1;
                public int ཉ;
                public int __n76046ce82df33c78ad91059d;
                public int __nbb1ff53a09090bbc369f878c;
                public int __n002c822ac1eab0b5fef9ac40;
                public int ၡ;
                public int __na6f9348f7763fbe1848addc2;
                public int __n3361830f814b52908f82193f;
                public bool __n225626f78d50f0757bdee768;
                public ၰ.ཏ ၥ;
            }

            /// <summary>
            /// Processor idle states.
            /// </summary>
            [Serializable]
            public class __ndea763d89defa043c743da8b
            {
                public enum __ndc0092dd4ec3de88606c2d81 { None, Item1, Item2, Item3, Item4, Item5 }

                public int ཇ;
                public int __nd9eb0374844b1492b2b0a496;
                public int __ndcea31ab0ed70df765a3ec92;
                public bool ၮ;
                public bool ၯ;
            }

            /// <summary>
            /// The processor boost mode; its level type also serves the policy settings of the
            /// other blocks.
            /// </summary>
            [Serializable]
            public class ၰ
            {
                public enum __ndc0092dd4ec3de88606c2d81 { None, Item1 }

                public enum ཏ { Level0, Level1, Level2, Level3, Level4 }

                public ཏ __n35e01c9749a579ffcbef968f;
            }
        }

        /// <summary>
        /// One setting write: the scheme index, the power source, the id of the setting (one of
        /// the four blocks; the others stay None) and the value.
        /// </summary>
        [Serializable]
        public class ม
        {
            public int ވ;
            public ၹ __na4a50093e7f0a57bb651499f;
            public __nbd48601dfb3264c5647c5b03.ၑ.__ndc0092dd4ec3de88606c2d81 ၵ;
            public __nbd48601dfb3264c5647c5b03.ၚ.__ndc0092dd4ec3de88606c2d81 ၶ;
            public __nbd48601dfb3264c5647c5b03.__ndea763d89defa043c743da8b.__ndc0092dd4ec3de88606c2d81 ၷ;
            public __nbd48601dfb3264c5647c5b03.ၰ.__ndc0092dd4ec3de88606c2d81 ၸ;
            public int ӡ;
        }
    }

    public static class Definitions2
    {
        /// <summary>
        /// What the program posts to the host when it switched the power profile.
        /// </summary>
        public enum PowerSchemeState
        {
            DischargingPowerScheme
        }
    }
}
