/*
 * Parses an H.265 sequence parameter set NAL unit far enough to get the profile and the picture
 * width and height in luma samples. The SPS constructor strips a leading 00 00 00 01 start code
 * and the emulation prevention bytes from the given list, then wraps the remaining bytes in the
 * BitStream held in _bs. nal_unit_header must run first and must report type 33.
 * seq_parameter_set_rbsp then calls profile_tier_level. Every step takes its fields from the
 * shared _bs in the order the H.265 syntax lays them out, so reordering any read shifts every
 * later field.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PCLMellavan.NVT
{
    public class H265
    {
        public class SPS
        {
            /// <summary>
            ///  Profile IDs of the special group listed by the standard:
            ///  44  Main 4:4:4 profile
            ///  83  Main 4:4:4 10 profile
            ///  86  Main 4:4:4 12 profile
            ///  100 High 4:4:4 profile
            ///  110 High 4:4:4 10 profile
            ///  122 High 4:4:4 12 profile
            /// </summary>
            static List<byte> listSpecialGroup;

            /// <summary>
            /// Runs once for the type, before the first SPS is built, and fills the static
            /// listSpecialGroup that all instances share.
            /// </summary>
            static SPS()
            {
                List<byte> specialGroup = new List<byte>();
                specialGroup.Add(100); specialGroup.Add(110);
                specialGroup.Add(122); specialGroup.Add(244);
                specialGroup.Add(44); specialGroup.Add(83);
                specialGroup.Add(86); specialGroup.Add(118);
                specialGroup.Add(128);

                listSpecialGroup = specialGroup;
            }

            /// <summary>
            /// Edits the caller's own list: the start code and emulation prevention bytes are
            /// removed from it in place, so a caller that still needs the raw bytes must pass a
            /// copy. Throws when the forbidden bit is set or the NAL type is not 33.
            /// </summary>
            public SPS(List<byte> listNALData)
            {
                // Step 1:
                //
                // Remove emulation prevention bytes in the payload (including the SPS NAL header)
                // 
                // Before RBSP extraction ‘c’ is decoded – after RBSP extraction ‘c’ is parsed
                // 0x000000 0x00 0x000000                       <-- 10to1
                // 0x000001 0x01 0x000001 
                // 0x000002 0x02 0x000002 
                // 0x000003 ‘00’  0x000000 
                // 0x000003 ‘01’ 0x000001 
                // 0x000003 ‘02’ 0x000002 
                // 0x000003 ‘03’ 0x000003  <-- not identified!
                // text from H.264 official step (a)
                //

                if (listNALData.Count > 4)
                {
                    // A start code is stripped only in its four-byte 00 00 00 01 form and only
                    // when more than four bytes are present; a three-byte 00 00 01 prefix is left
                    // in place.
                    if (listNALData[0] == 0 && listNALData[1] == 0 && listNALData[2] == 0 && listNALData[3] == 1)
                    {
                        listNALData.RemoveRange(0, 4);
                    }
                }

                // Starts at index 2, past the first two bytes, which hold the NAL unit header once
                // a start code is gone, and drops the 03 of each 00 00 03 run. Count is re-read on
                // each pass, so the bound shrinks as bytes are removed. Example: in 42 01 01 00 00
                // 03 01 the run is found at i = 3, and the 03 at index 5 is removed, giving 42 01
                // 01 00 00 01.
                for (int i = 2; i < listNALData.Count - 2; i++)
                {
                    if (listNALData[i + 0] == 0 && listNALData[i + 1] == 0 && listNALData[i + 2] == 0x03)
                    {
                        listNALData.RemoveAt(i + 2);   // #2
                        // Together with the loop increment, this moves i two places on, to the
                        // byte that followed the removed 03, so the two zeros just matched do not
                        // start another run. In the example above, i goes from 3 to 5, where 01
                        // now sits.
                        i += 1;
                    }
                }
                // _bs is built only after the list has been cleaned, so every field read later
                // comes from the payload with the emulation bytes already gone.
                _bs = new BitStream(listNALData);   // At this point anti-emulation prevention bit has been removed

                //
                // Step 2:
                // Decode nal_unit_header to see if this is an SPS NAL. 7.3.1.1 Table 7-1
                // 
                nal_unit_header();
                // 33 is the SPS type in the H.265 NAL unit type table; for any other type, nothing
                // beyond the header is parsed.
                if (nal_unit_type == 33)
                {
                    //
                    // Step 3:
                    // Will parse seq_parameter_set_rbsp and update 
                    // SPS object
                    //
                    seq_parameter_set_rbsp();
                }
                else
                {
                    throw new System.Exception("Non SPS NAL for SPS processing");
                }
            }

            /// <summary>
            /// Reads the two-byte H.265 NAL unit header: a forbidden zero bit, a 6-bit type, a
            /// 6-bit layer id and a 3-bit temporal id plus one. It has to be the first read on _bs
            /// because seq_parameter_set_rbsp starts right after these 16 bits.
            /// </summary>
            public void nal_unit_header()
            {
                if (_bs.u(1) > 0)
                {
                    throw new Exception("forbidden_zero_bit is not set to zero");
                }
                nal_unit_type = (byte)_bs.u(6); // i.e. 33 for SPS
                _bs.u(6);   //    nuh_layer_id
                nuh_temporal_id_plus1 = (byte)_bs.u(3);
            }

            /// <summary>
            /// Actual content of SPS NAL, Refer to H.265 Rec. pp.66-7
            /// </summary>
            private void seq_parameter_set_rbsp()
            {
                // The fields before profile_tier_level are 4, 3 and 1 bits wide in the H.265
                // syntax. Only the sub-layer count is kept, because profile_tier_level needs it to
                // know how many per-layer blocks follow.
                _bs.u(4);       // sps_video_parameter_set_id
                // A 3-bit field, so it ranges from 0 to 7; it sizes every per-sub-layer array and
                // loop in profile_tier_level.
                byte maxNumSubLayersMinus1 = (byte)_bs.u(3);
                _bs.u(1);       // sps_temporal_id_nesting_flag
                profile_tier_level(true, maxNumSubLayersMinus1);
                _bs.ue();       // sps_seq_parameter_set_id
                // A chroma_format_idc of 3 adds the one-bit separate_colour_plane_flag, and every
                // other value skips it. That bit has to be consumed here, or the width would start
                // one bit too early.
                if (_bs.ue() == 3)   // chroma_format_idc
                {
                    _bs.u(1);   // separate_colour_plane_flag
                }
                // Width and height are the last SPS fields read. The values are pic_width and
                // pic_height_in_luma_samples as coded; the conformance window offsets that follow
                // them are not read.
                pic_width_in_luma_samples = _bs.ue();
                pic_height_in_luma_samples = _bs.ue();
            }

            /// <summary>
            /// With profilePresentFlag true, which is what its one caller passes, the general block
            /// spans 88 bits in the H.265 layout (2+1+5+32+4+43+1). general_level_idc adds 8 more,
            /// for 96 bits or 12 bytes before the sub-layer flags.
            /// </summary>
            private void profile_tier_level(bool profilePresentFlag, byte maxNumSubLayersMinus1)
            {
                if (profilePresentFlag)
                {
                    _bs.u(2);  // general_profile_space 
                    _bs.u(1);    // general_tier_flag
                    general_profile_idc = (byte)_bs.u(5);  // PROFILE ID. main (1), main still picture (2), main 10 (2)
                    // All 32 flags are read even though only entries 1 to 7 are tested below,
                    // since each one occupies a position in the stream.
                    for (int j = 0; j < 32; j++)
                    {
                        general_profile_compatibility_flag[j] = (_bs.u(1) != 0);
                    }
                    _bs.u(1);    // general_progressive_source_flag
                    _bs.u(1);    // general_interlaced_source_flag
                    _bs.u(1);    // general_non_packed_constraint_flag");
                    _bs.u(1);    // general_frame_only_constraint_flag");
                    // Both branches span 43 bits: nine constraint flags plus 34 reserved bits, or
                    // 43 reserved bits. The condition decides which flags are read, not how far
                    // the position moves.
                    if (general_profile_idc == 4 || general_profile_compatibility_flag[4] || general_profile_idc == 5 || general_profile_compatibility_flag[5]
                        || general_profile_idc == 6 || general_profile_compatibility_flag[6] || general_profile_idc == 7 || general_profile_compatibility_flag[7])
                    {
                        _bs.u(1);    // general_max_12bit_constraint_flag");
                        _bs.u(1);    // general_max_10bit_constraint_flag");
                        _bs.u(1);    // general_max_8bit_constraint_flag");
                        _bs.u(1);    // general_max_422chroma_constraint_flag");
                        _bs.u(1);    // general_max_420chroma_constraint_flag");
                        _bs.u(1);    // general_max_monochrome_constraint_flag");
                        _bs.u(1);    // general_intra_constraint_flag");
                        _bs.u(1);    // general_one_picture_only_constraint_flag");
                        _bs.u(1);    // general_lower_bit_rate_constraint_flag");
                        _bs.u(34);   // general_reserved_zero_34bits");
                    }
                    else
                    {
                        _bs.u(43);   // general_reserved_zero_43bits");
                    }
                    // Either branch reads one bit: general_inbld_flag for profiles 1 to 5 or their
                    // compatibility flags, and a reserved bit otherwise.
                    if (general_profile_idc >= 1 && general_profile_idc <= 5 ||
                        general_profile_compatibility_flag[1] || general_profile_compatibility_flag[2] ||
                        general_profile_compatibility_flag[3] || general_profile_compatibility_flag[4] ||
                        general_profile_compatibility_flag[5])
                    {
                        _bs.u(1);    // general_inbld_flag");
                    }
                    else
                    {
                        _bs.u(1);    // general_reserved_zero_bit");
                    }
                }
                _bs.u(8);    // general_level_idc
                // Sized by maxNumSubLayersMinus1; with 0, the arrays are empty and every sub-layer
                // loop below does nothing.
                bool[] subLayerProfilePresentFlag = new bool[maxNumSubLayersMinus1];
                bool[] subLayerLevelPresentFlag = new bool[maxNumSubLayersMinus1];
                for (int i = 0; i < maxNumSubLayersMinus1; i++)
                {
                    subLayerProfilePresentFlag[i] = _bs.u(1) != 0;
                    subLayerLevelPresentFlag[i] = _bs.u(1) != 0;
                }
                // The standard adds padding only when sub-layers exist: 2 reserved bits for each
                // index from maxNumSubLayersMinus1 to 7, bringing the flags above to 16 bits.
                // Example: maxNumSubLayersMinus1 = 1 gives 2 flag bits plus 7 × 2 = 14 reserved
                // bits.
                if (maxNumSubLayersMinus1 > 0)
                {
                    byte[] reserved_zero_2bits = new byte[8];
                    for (int i = maxNumSubLayersMinus1; i < 8; i++)
                    {
                        reserved_zero_2bits[i] = (byte)_bs.u(2);
                    }
                }
                // These local arrays take each sub-layer's values only so the reads happen in
                // order; none of them is kept on the SPS after the method returns.
                byte[] sub_layer_profile_space = new byte[maxNumSubLayersMinus1];
                bool[] sub_layer_tier_flag = new bool[maxNumSubLayersMinus1];
                byte[] sub_layer_profile_idc = new byte[maxNumSubLayersMinus1];
                bool[,] sub_layer_profile_compatibility_flag = new bool[maxNumSubLayersMinus1, 32];
                bool[] sub_layer_progressive_source_flag = new bool[maxNumSubLayersMinus1];
                bool[] sub_layer_interlaced_source_flag = new bool[maxNumSubLayersMinus1];
                bool[] sub_layer_non_packed_constraint_flag = new bool[maxNumSubLayersMinus1];
                bool[] sub_layer_frame_only_constraint_flag = new bool[maxNumSubLayersMinus1];
                bool[] sub_layer_max_12bit_constraint_flag = new bool[maxNumSubLayersMinus1];
                bool[] sub_layer_max_10bit_constraint_flag = new bool[maxNumSubLayersMinus1];
                bool[] sub_layer_max_8bit_constraint_flag = new bool[maxNumSubLayersMinus1];
                bool[] sub_layer_max_422chroma_constraint_flag = new bool[maxNumSubLayersMinus1];
                bool[] sub_layer_max_420chroma_constraint_flag = new bool[maxNumSubLayersMinus1];
                bool[] sub_layer_max_monochrome_constraint_flag = new bool[maxNumSubLayersMinus1];
                bool[] sub_layer_intra_constraint_flag = new bool[maxNumSubLayersMinus1];
                bool[] sub_layer_one_picture_only_constraint_flag = new bool[maxNumSubLayersMinus1];
                bool[] sub_layer_lower_bit_rate_constraint_flag = new bool[maxNumSubLayersMinus1];
                bool[] sub_layer_inbld_flag = new bool[maxNumSubLayersMinus1];
                bool[] sub_layer_reserved_zero_bit = new bool[maxNumSubLayersMinus1];
                byte[] sub_layer_level_idc = new byte[maxNumSubLayersMinus1];
                for (int i = 0; i < maxNumSubLayersMinus1; i++)
                {
                    // A present profile block has the same 88-bit layout as the general one, with
                    // the same 43-bit split and the same one-bit inbld or reserved choice.
                    if (subLayerProfilePresentFlag[i])
                    {
                        sub_layer_profile_space[i] = (byte)_bs.u(2);  // sub_layer_profile_space
                        sub_layer_tier_flag[i] = _bs.u(1) != 0;   // sub_layer_tier_flag
                        sub_layer_profile_idc[i] = (byte)_bs.u(5);   // sub_layer_profile_idc
                        for (int j = 0; j < 32; j++)
                        {
                            sub_layer_profile_compatibility_flag[i, j] = _bs.u(1) != 0;
                        }
                        sub_layer_progressive_source_flag[i] = _bs.u(1) != 0;   // sub_layer_progressive_source_flag
                        sub_layer_interlaced_source_flag[i] = _bs.u(1) != 0;   // sub_layer_interlaced_source_flag
                        sub_layer_non_packed_constraint_flag[i] = _bs.u(1) != 0;   // sub_layer_non_packed_constraint_flag
                        sub_layer_frame_only_constraint_flag[i] = _bs.u(1) != 0;   // sub_layer_frame_only_constraint_flag
                        if (sub_layer_profile_idc[i] == 4 || sub_layer_profile_compatibility_flag[i, 4] ||
                            sub_layer_profile_idc[i] == 5 || sub_layer_profile_compatibility_flag[i, 5] ||
                            sub_layer_profile_idc[i] == 6 || sub_layer_profile_compatibility_flag[i, 6] ||
                            sub_layer_profile_idc[i] == 7 || sub_layer_profile_compatibility_flag[i, 7])
                        {
                            /* The number of bits in this syntax structure is not affected by this condition */
                            sub_layer_max_12bit_constraint_flag[i] = _bs.u(1) != 0;   // sub_layer_max_12bit_constraint_flag
                            sub_layer_max_10bit_constraint_flag[i] = _bs.u(1) != 0;   // sub_layer_max_10bit_constraint_flag
                            sub_layer_max_8bit_constraint_flag[i] = _bs.u(1) != 0;   // sub_layer_max_8bit_constraint_flag
                            sub_layer_max_422chroma_constraint_flag[i] = _bs.u(1) != 0;   // sub_layer_max_422chroma_constraint_flag
                            sub_layer_max_420chroma_constraint_flag[i] = _bs.u(1) != 0;   // sub_layer_max_420chroma_constraint_flag
                            sub_layer_max_monochrome_constraint_flag[i] = _bs.u(1) != 0;   // sub_layer_max_monochrome_constraint_flag
                            sub_layer_intra_constraint_flag[i] = _bs.u(1) != 0;   // sub_layer_intra_constraint_flag
                            sub_layer_one_picture_only_constraint_flag[i] = _bs.u(1) != 0;   // sub_layer_one_picture_only_constraint_flag
                            sub_layer_lower_bit_rate_constraint_flag[i] = _bs.u(1) != 0;   // sub_layer_lower_bit_rate_constraint_flag
                            _bs.u(34);  // sub_layer_reserved_zero_34bits
                        }
                        else
                        {
                            _bs.u(43);  // sub_layer_reserved_zero_43bits
                        }
                        if (sub_layer_profile_idc[i] >= 1 && sub_layer_profile_idc[i] <= 5 ||
                            sub_layer_profile_compatibility_flag[i, 1] || sub_layer_profile_compatibility_flag[i, 2] ||
                            sub_layer_profile_compatibility_flag[i, 3] || sub_layer_profile_compatibility_flag[i, 4] ||
                            sub_layer_profile_compatibility_flag[i, 5])
                        {
                            sub_layer_inbld_flag[i] = _bs.u(1) != 0;   // sub_layer_inbld_flag
                        }
                        else
                        {
                            sub_layer_reserved_zero_bit[i] = _bs.u(1) != 0;   // sub_layer_reserved_zero_bit
                        }
                    }
                    // The level block does not depend on the profile block: a sub-layer can carry
                    // either one, both or neither, and each present level adds 8 bits.
                    if (subLayerLevelPresentFlag[i])
                    {
                        sub_layer_level_idc[i] = (byte)_bs.u(8);   // sub_layer_level_idc
                    }
                }
            }

            /// <summary>
            /// Shared by every parsing method; it is set once in the constructor, after the bytes
            /// are cleaned.
            /// </summary>
            private BitStream _bs;
            /// <summary>
            /// 32 entries filled by profile_tier_level; index j is compatibility flag j.
            /// </summary>
            bool[] general_profile_compatibility_flag = new bool[32];
            public byte nal_unit_type { get; set; }
            private byte nuh_temporal_id_plus1;
            /// <summary>
            /// Held as UInt64, as the values come back from the stream; the uint properties below
            /// narrow them.
            /// </summary>
            private UInt64 pic_width_in_luma_samples;
            private UInt64 pic_height_in_luma_samples;
            private byte general_profile_idc;

            /// <summary>
            /// general_profile_idc is a 5-bit field, so ProfileID ranges from 0 to 31.
            /// </summary>
            public byte ProfileID
            {
                get
                {
                    return (this.general_profile_idc);
                }
            }
            public uint uiImageWidth
            {
                get
                {
                    return ((uint)this.pic_width_in_luma_samples);
                }
            }

            public uint uiImageHeight
            {
                get
                {
                    return ((uint)this.pic_height_in_luma_samples);
                }
            }
        }

        public class PPS
        {
            public ulong pic_parameter_set_id { get; set; }
            public ulong seq_parameter_set_id { get; set; }
            public bool entropy_coding_mode_flag { get; set; }

            public Boolean pic_order_present_flag { get; set; }
            public UInt64 num_slice_groups_minus1 { get; set; }

            public PPS(List<Byte> listData)
            {
                BitStream bs = new BitStream(listData);
            }
        }
    }
}
