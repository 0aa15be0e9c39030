using System;
using System.Collections.Generic;

namespace NHC_DEFINITION
{
    /// <summary>
    /// The system-information records handed to the host: ล is the WMI hardware report
    /// (SystemInfo.Inventory.HardwareReader), ร the SMBIOS tables (SystemInfo.SmbiosParser).
    /// </summary>
    [Serializable]
    public class ฤ
    {
        [Serializable]
        public class ล
        {
            public List<DiskDriveInfo> ມ;
            public List<ProcessorInfo> ຢ;
            public List<MemoryModuleInfo> ຣ;
            public string __nf7d28adfaf0a570893474e54;
            public ComputerSystemInfo ລ;
            public ComputerSystemProductInfo __na864778f045553f362657c7c;
            public List<BaseBoardInfo> ວ;
            public BiosInfo ຨ;
            public List<VideoControllerInfo> ຩ;

            [Serializable]
            public class DiskDriveInfo
            {
                public string ӛ, ຫ, ຬ, ອ, __n3b0a066f77119fecd7153991, ຯ, ະ;
                public uint ຮ, __n6be1d2a1cc97c3d06b662679, າ, __n285889b801c17810d5d0d32f, __nf6fece623cf46799fd31d037;
                public ulong ຳ, __n05c7abf808188783cbec31d4, __n6270af2d8259678f97948d00;
            }

            [Serializable]
            public class ProcessorInfo
            {
                public string ๆ, __na771d27a9a09cd98663f1b41, ӛ, __n781e2cbba0086893e2d02eb9, __n9063a43d0f92e2182f8b9229;
                public uint __nafaf9c3cca03e8f8488f1d9c, __n7b928a2b88d8fb1635fd3a60;
            }

            [Serializable]
            public class MemoryModuleInfo
            {
                public string __n1a7a47e01ca43d46d354d7d0, __n917d630e0bad7a9e7d6657fc, ເ, ແ, ӛ, ໂ;
            }

            [Serializable]
            public class ComputerSystemInfo
            {
                public string __n577505a93ab87ab2cde0c29b, ໆ, ๆ, __n34b04e574492ae5b98137fa7, __n21d4025828924cf2978e5518, __n5572a00010757097e2eaaa13,
                    __na771d27a9a09cd98663f1b41, ຬ, ӛ, __nffb68246f4027433f996b9f4, __n9d78fe1b64b7a5301100a8e0, __n0b6bd5686edf5c1626aed239,
                    __n155706dce956a8a4c981c07a, __n18b7797cd79e4031f766b85f, __n8dddd6028bc2596506319cd9, __nb0ba90f3b4eb327653247c6d,
                    __nd412e5012064c19517f26487, __n81b0dbc62134582c7d51ca94;
                public uint __nc15ca00fd1f429a03fe865ad;
                public bool ໄ;
            }

            [Serializable]
            public class ComputerSystemProductInfo
            {
                public string __n6949fa66b990c94da61b303e, ӛ, __n995284c778e2b82a7b33ec96, __nf3d379e9d7b65fd6302ca56e, __n8af0faa47d4efc7d3ca2d5f5;
                public bool __nb288c8ee0210523a1e5b540d;
            }

            [Serializable]
            public class BaseBoardInfo
            {
                public bool __nc80caceb07770e8a9aec47f0;
                public string __na771d27a9a09cd98663f1b41, __n0d378c53b0c9bb337e5cc527, __na036d4a8fb3f002f29274d7c, __n8af0faa47d4efc7d3ca2d5f5;
            }

            [Serializable]
            public class BiosInfo
            {
                public string __na771d27a9a09cd98663f1b41, ӛ, __na036d4a8fb3f002f29274d7c, ໞ, __n8af0faa47d4efc7d3ca2d5f5;
                public bool ໝ;
            }

            [Serializable]
            public class VideoControllerInfo
            {
                public string __n021421f5af70af7c57414a86, __n8525952fb4d80846859209e3, __nc33ed6b7920426cf4e762549, __n9519b5bb1f973efb6f88397b,
                    __n9857140c373aec780df3af37, __nd30bf96d80c9d2cd116e1064, __n149097fee189349efd5714bf, __n351fc2ba8fec4f25fe22f030, ӛ,
                    __n46a0e8de186040b08d6f6811, __n406cedaa642217949b1b39bc, __n28d39d830559cc474b519e73, __ne217bb5ee316ab0c69566700;
                public uint __n76e08469bf9b4cfb99f0b336, __n541ee1c3680cbf7491b635c7, __ne528893a75fb108b23891cf1, __n37a188adbbc466fbabae8280;
                public ulong __n35c351e0d3ae395cb6d88a2b;
            }
        }

        [Serializable]
        public class ร
        {
            public BiosCharacteristics __n5e63fd123fa42290b2a5c33d;
            public SystemInfoTable __nd3d8a88a8efdb5f8e5d07539;
            public SlotTable __nf3625b8c7a1e2e0c0334d1cd;
            public ChassisInfo __n10d1986bfb043add3db6529b;
            public ProcessorTable __n55817400214ad4fefe628753;

            /// <summary>Type 0, BIOS information.</summary>
            [Serializable]
            public class BiosCharacteristics
            {
                public ushort __neb9b7739e810faab4f55794f;
                public uint __n8f299a1acee016ee910d8dea;
                public string __nc3b23049b8f3ab98cfa47e75, __ndbaffa0bd63861a97a912558, __n7d55b5d69dbb6c80a0750c3b, __n04b4a1cd81ba3fae438817f2,
                    __n8afda4f07bb48e402de37194, __n647e7de19ac15722ae3e74fa, __n8906b58999d243bc7a3bbf9e, __na7325f0f220a70d86b7818e8;
                public bool __na3025ccd356ccc214f4193dc;
            }

            /// <summary>Type 1, system information.</summary>
            [Serializable]
            public class SystemInfoTable
            {
                public string __n995284c778e2b82a7b33ec96, __na771d27a9a09cd98663f1b41, __n16c348af76660045c87dec67, __n8af0faa47d4efc7d3ca2d5f5,
                    __n031e5c7d7bf235bc051c3b3f, __n38297419ad545592f5670800, __n6b0f11a4f8380ab58316fdf8;
                public bool __nafeab0de569432c85f57e8a0;
            }

            /// <summary>Type 2 board fields, shared by the main board and the other boards.</summary>
            [Serializable]
            public class SlotEntry
            {
                public string __nea965723435432ef39e46bf3, __n14ca4d009e2de58d42c38fe3, __na771d27a9a09cd98663f1b41, __n0d378c53b0c9bb337e5cc527,
                    __n8af0faa47d4efc7d3ca2d5f5, __n031e5c7d7bf235bc051c3b3f, __n30181cef15712c63cfb2e790, __n41893cd623c0aa29def0f3d8;
            }

            /// <summary>Type 2: the motherboard, and the list of the other boards.</summary>
            [Serializable]
            public class SlotTable : SlotEntry
            {
                public bool __ne06bfc69152649f2410ec631;
                public List<SlotEntry> __nfa232287808587a61fe0aedc = new List<SlotEntry>();
            }

            /// <summary>Type 3, system enclosure.</summary>
            [Serializable]
            public class ChassisInfo
            {
                public string __nd45dae376f69e1af4b450bc7, __na771d27a9a09cd98663f1b41, __n8af0faa47d4efc7d3ca2d5f5, __n031e5c7d7bf235bc051c3b3f,
                    __n30181cef15712c63cfb2e790, __nbce8c04b87449476a350c8de, ຆ, ງ, ຈ;
                public byte ຉ, ຊ;
                public bool ຂ;
            }

            /// <summary>Type 4, the processor sockets.</summary>
            [Serializable]
            public class ProcessorTable
            {
                public List<ProcessorSocket> ຍ = new List<ProcessorSocket>();
                public bool ຌ;
            }

            [Serializable]
            public class ProcessorSocket
            {
                public string ຐ, ຑ, ຓ, ຕ, ນ, ບ, ປ, ຏ, ຒ, ດ, __n031e5c7d7bf235bc051c3b3f, __n30181cef15712c63cfb2e790, ຜ, ຝ, ພ, ຟ, ຠ;
                public ushort ຖ, ທ, ຘ;
            }
        }
    }
}
