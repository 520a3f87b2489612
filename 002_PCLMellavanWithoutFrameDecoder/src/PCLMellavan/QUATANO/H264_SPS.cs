/*
 * Parses an H.264 sequence parameter set far enough to get the picture size. The constructor
 * strips a leading Annex B start code and the emulation prevention bytes, then checks the NAL
 * header. seq_parameter_set_data then reads the fields in syntax-table order and keeps only the
 * size and cropping values. Fields that are not kept must still be read so that the bit position
 * stays right for the fields after them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PCLMellavan.NVT
{
    public class H264
    {
        public class SPS
        {
            /// <summary>
            ///  profile_idc values whose SPS carries chroma_format_idc and the bit depths, H.264 7.3.2.1.1
            /// </summary>
            static List<byte> listHighProfile = new List<byte>() { 100, 110, 122, 244, 44, 83, 86, 118, 128, 138, 139, 134, 135 };

            /// <summary>
            /// Shared by the parsing methods; each read advances it, so the methods must run in
            /// syntax order.
            /// </summary>
            private BitStream _bs;

            /// <summary>
            /// Width in pixels is (value + 1) * 16, e.g. 79 gives 1280.
            /// </summary>
            public UInt64 pic_width_in_mbs_minus1 { get; set; }
            /// <summary>
            /// Height in macroblocks is (2 - frame_mbs_only_flag) * (value + 1), e.g. 67 with the
            /// flag set gives 68 * 16 = 1088 rows.
            /// </summary>
            public UInt64 pic_height_in_map_units_minus1 { get; set; }
            public bool frame_mbs_only_flag { get; set; }
            /// <summary>
            /// All four offsets stay 0 when frame_cropping_flag is 0. For 4:2:0 frame-only video
            /// each unit is 2 pixels, so a bottom offset of 4 trims 1088 rows to 1080.
            /// </summary>
            public UInt64 frame_crop_left_offset { get; set; }
            public UInt64 frame_crop_right_offset { get; set; }
            public UInt64 frame_crop_top_offset { get; set; }
            public UInt64 frame_crop_bottom_offset { get; set; }

            /// <summary>
            /// Parses an SPS NAL unit (header byte 0x67 first, an Annex B start code in front is skipped) up to the crop offsets
            /// </summary>
            public SPS(List<byte> listNALData)
            {
                // Copied so that the removals below leave the caller's list unchanged.
                List<byte> listRBSP = new List<byte>(listNALData);
                // Only a start code at the very front is removed; data without one is taken as
                // starting at the NAL header.
                if (listRBSP.Count > 4 && listRBSP[0] == 0 && listRBSP[1] == 0 && listRBSP[2] == 0 && listRBSP[3] == 1)
                {
                    listRBSP.RemoveRange(0, 4);
                }
                else if (listRBSP.Count > 3 && listRBSP[0] == 0 && listRBSP[1] == 0 && listRBSP[2] == 1)
                {
                    listRBSP.RemoveRange(0, 3);
                }

                // Remove the emulation prevention bytes after the 1-byte NAL header
                for (int i = 1; i < listRBSP.Count - 2; i++)
                {
                    // For example, 00 00 03 01 becomes 00 00 01. After the removal, i moves past
                    // the two zeros, so they are not matched again with the byte that followed the
                    // 03.
                    if (listRBSP[i] == 0 && listRBSP[i + 1] == 0 && listRBSP[i + 2] == 0x03)
                    {
                        listRBSP.RemoveAt(i + 2);
                        i += 1;
                    }
                }
                _bs = new BitStream(listRBSP);

                if (_bs.u(1) > 0)
                {
                    throw new Exception("forbidden_zero_bit is not set to zero");
                }
                _bs.u(2);   // nal_ref_idc
                // Type 7 is an SPS. Any other type, or a set forbidden bit, throws before any SPS
                // field is read.
                if (_bs.u(5) != 7)      // nal_unit_type
                {
                    throw new Exception("Non SPS NAL for SPS processing");
                }
                seq_parameter_set_data();
            }

            /// <summary>
            /// H.264 7.3.2.1.1 up to the frame cropping offsets (the VUI is not read)
            /// </summary>
            private void seq_parameter_set_data()
            {
                byte profile_idc = (byte)_bs.u(8);
                _bs.u(8);       // constraint_set0_flag .. constraint_set5_flag, reserved_zero_2bits
                _bs.u(8);       // level_idc
                _bs.ue();       // seq_parameter_set_id
                // Stays 1 (4:2:0) for profiles whose SPS lacks the field.
                UInt64 chroma_format_idc = 1;
                if (listHighProfile.Contains(profile_idc))
                {
                    chroma_format_idc = _bs.ue();
                    if (chroma_format_idc == 3)
                    {
                        _bs.u(1);   // separate_colour_plane_flag
                    }
                    _bs.ue();   // bit_depth_luma_minus8
                    _bs.ue();   // bit_depth_chroma_minus8
                    _bs.u(1);   // qpprime_y_zero_transform_bypass_flag
                    if (_bs.u(1) != 0)    // seq_scaling_matrix_present_flag
                    {
                        // Six 4x4 lists come first, then two 8x8 lists, or six 8x8 lists for
                        // 4:4:4. So i < 6 selects the 16-entry size.
                        int iListCount = (chroma_format_idc != 3) ? 8 : 12;
                        for (int i = 0; i < iListCount; i++)
                        {
                            if (_bs.u(1) != 0)    // seq_scaling_list_present_flag[i]
                            {
                                scaling_list((i < 6) ? 16 : 64);
                            }
                        }
                    }
                }
                _bs.ue();       // log2_max_frame_num_minus4
                UInt64 pic_order_cnt_type = _bs.ue();
                if (pic_order_cnt_type == 0)
                {
                    _bs.ue();   // log2_max_pic_order_cnt_lsb_minus4
                }
                else if (pic_order_cnt_type == 1)
                {
                    _bs.u(1);   // delta_pic_order_always_zero_flag
                    _bs.se();   // offset_for_non_ref_pic
                    _bs.se();   // offset_for_top_to_bottom_field
                    UInt64 num_ref_frames_in_pic_order_cnt_cycle = _bs.ue();
                    for (UInt64 i = 0; i < num_ref_frames_in_pic_order_cnt_cycle; i++)
                    {
                        _bs.se();   // offset_for_ref_frame[i]
                    }
                }
                _bs.ue();       // max_num_ref_frames
                _bs.u(1);       // gaps_in_frame_num_value_allowed_flag
                pic_width_in_mbs_minus1 = _bs.ue();
                pic_height_in_map_units_minus1 = _bs.ue();
                frame_mbs_only_flag = (_bs.u(1) != 0);
                if (!frame_mbs_only_flag)
                {
                    _bs.u(1);   // mb_adaptive_frame_field_flag
                }
                _bs.u(1);       // direct_8x8_inference_flag
                if (_bs.u(1) != 0)      // frame_cropping_flag
                {
                    frame_crop_left_offset = _bs.ue();
                    frame_crop_right_offset = _bs.ue();
                    frame_crop_top_offset = _bs.ue();
                    frame_crop_bottom_offset = _bs.ue();
                }
            }

            /// <summary>
            /// The scale values are computed but discarded, because this only consumes the deltas.
            /// Once lNextScale reaches 0, no further deltas are read.
            /// </summary>
            private void scaling_list(int iSizeOfScalingList)
            {
                Int64 lLastScale = 8;
                Int64 lNextScale = 8;
                for (int j = 0; j < iSizeOfScalingList; j++)
                {
                    if (lNextScale != 0)
                    {
                        Int64 delta_scale = _bs.se();
                        // For example, lLastScale 8 and delta -3 give (8 - 3 + 256) % 256 = 5.
                        // Adding 256 keeps negative sums in the range 0..255.
                        lNextScale = (lLastScale + delta_scale + 256) % 256;
                    }
                    lLastScale = (lNextScale == 0) ? lLastScale : lNextScale;
                }
            }
        }
    }
}
