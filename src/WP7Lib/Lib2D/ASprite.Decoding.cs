using System;
using WP7Lib;
using WP7Lib.Util;

namespace WP7Lib.Lib2D {
    public partial class ASprite {
        private bool DecodeImage_Algorithm(byte[] image, int si, int sizeX, int sizeY) {
            int i = 0;
            int num2 = sizeX * sizeY;
            short[] numArray = null;
            int[] numArray2 = null;
            int num3 = 0;
            short num4 = 0;
            byte num5 = 0;
            if (RalvaTorConfig.sprite_useCreateRGB) {
                if (temp_int == null) {
                    temp_int = new int[RalvaTorConfig.TMP_BUFFER_SIZE];
                }

                RalvaTor.Assert(((sizeX * sizeY) <= temp_int.Length), ("DecodeImage_Algorithm: Module WxH > temp_int.length (" + sizeX + " x " + sizeY + " = " + (sizeX * sizeY) + " > " + temp_int.Length + ")! Either decrease module size or increase RalvaTorConfig.TMP_BUFFER_SIZE!"));
            } else if (RalvaTorConfig.sprite_useNokiaUI) {
                if (temp_short == null) {
                    temp_short = new short[RalvaTorConfig.TMP_BUFFER_SIZE];
                }

                RalvaTor.Assert(((sizeX * sizeY) <= temp_short.Length), ("DecodeImage_Algorithm: Module WxH > temp_short.length (" + sizeX + " x " + sizeY + " = " + (sizeX * sizeY) + " > " + temp_short.Length + ")!  Either decrease module size or increase RalvaTorConfig.TMP_BUFFER_SIZE!"));
            } else {
                if (temp_byte == null) {
                    temp_byte = new byte[RalvaTorConfig.TMP_BUFFER_SIZE];
                }

                RalvaTor.Assert(((sizeX * sizeY) <= temp_byte.Length), ("DecodeImage_Algorithm: Module WxH > temp_byte.length (" + sizeX + " x " + sizeY + " = " + (sizeX * sizeY) + " > " + temp_byte.Length + ")!  Either decrease module size or increase RalvaTorConfig.TMP_BUFFER_SIZE!"));
            }
            if (RalvaTorConfig.sprite_useNokiaUI) {
                if (this._pal_short == null) {
                    return false;
                }

                numArray = this._pal_short[this._crt_pal];
                if (numArray == null) {
                    return false;
                }
            }
            if (RalvaTorConfig.sprite_useCreateRGB) {
                if (this._pal_int == null) {
                    return false;
                }

                numArray2 = this._pal_int[this._crt_pal];
                if (numArray2 == null) {
                    return false;
                }
            }
            if (RalvaTorConfig.sprite_useEncodeFormatI64RLE && (this._data_format == ENCODE_FORMAT_I64RLE)) {
                while (i < num2) {
                    int num7 = image[si++] & 255;
                    if (RalvaTorConfig.sprite_useCreateRGB) {
                        num3 = numArray2[num7 & this._i64rle_color_mask];
                    } else if (RalvaTorConfig.sprite_useNokiaUI) {
                        num4 = numArray[num7 & this._i64rle_color_mask];
                    } else {
                        num5 = (byte)(num7 & this._i64rle_color_mask);
                    }
                    num7 = num7 >> this._i64rle_color_bits;
                    while (num7-- >= 0) {
                        if (RalvaTorConfig.sprite_useCreateRGB) {
                            temp_int[i++] = num3;
                        } else if (RalvaTorConfig.sprite_useNokiaUI) {
                            temp_short[i++] = num4;
                        } else {
                            temp_byte[i++] = num5;
                        }
                    }
                }
            } else if (RalvaTorConfig.sprite_useEncodeFormatI127RLE && (this._data_format == ENCODE_FORMAT_I127RLE)) {
                while (i < num2) {
                    int num8 = image[si++] & 255;
                    if (num8 > 127) {
                        int num9 = image[si++] & 255;
                        if (RalvaTorConfig.sprite_useCreateRGB) {
                            num3 = numArray2[num9];
                        } else if (RalvaTorConfig.sprite_useNokiaUI) {
                            num4 = numArray[num9];
                        } else {
                            num5 = (byte)num9;
                        }
                        num8 -= 128;
                        while (num8-- > 0) {
                            if (RalvaTorConfig.sprite_useCreateRGB) {
                                temp_int[i++] = num3;
                            } else if (RalvaTorConfig.sprite_useNokiaUI) {
                                temp_short[i++] = num4;
                            } else {
                                temp_byte[i++] = num5;
                            }
                        }
                    } else if (RalvaTorConfig.sprite_useCreateRGB) {
                        temp_int[i++] = numArray2[num8];
                    } else if (RalvaTorConfig.sprite_useNokiaUI) {
                        temp_short[i++] = numArray[num8];
                    } else {
                        temp_byte[i++] = (byte)num8;
                    }
                }
            } else if (RalvaTorConfig.sprite_useEncodeFormatI256RLE && (this._data_format == ENCODE_FORMAT_I256RLE)) {
                si--;
                i--;
                num2--;
                while (i < num2) {
                    int num10 = (sbyte)image[++si];
                    if (num10 < 0) {
                        num10 += 128;
                        do {
                            if (RalvaTorConfig.sprite_useCreateRGB) {
                                temp_int[++i] = numArray2[image[++si] & 255];
                            } else if (RalvaTorConfig.sprite_useNokiaUI) {
                                temp_short[++i] = numArray[image[++si] & 255];
                            } else {
                                temp_byte[++i] = (byte)(image[++si] & 255);
                            }
                        } while (--num10 > 0);
                    } else {
                        if (RalvaTorConfig.sprite_useCreateRGB) {
                            num3 = numArray2[image[++si] & 255];
                        } else if (RalvaTorConfig.sprite_useNokiaUI) {
                            num4 = numArray[image[++si] & 255];
                        } else {
                            num5 = (byte)(image[++si] & 255);
                        }
                        do {
                            if (RalvaTorConfig.sprite_useCreateRGB) {
                                temp_int[++i] = num3;
                            } else if (RalvaTorConfig.sprite_useNokiaUI) {
                                temp_short[++i] = num4;
                            } else {
                                temp_byte[++i] = num5;
                            }
                        } while (--num10 > 0);
                    }
                }
            } else if (RalvaTorConfig.sprite_useEncodeFormatI16 && (this._data_format == ENCODE_FORMAT_I16)) {
                num2 += ((num2 & 1) == 0) ? 0 : 2;
                num2 = num2 >> 1;
                while (--num2 >= 0) {
                    int num11 = image[si++];
                    if (RalvaTorConfig.sprite_useCreateRGB) {
                        temp_int[i++] = numArray2[(num11 >> 4) & 15];
                        temp_int[i++] = numArray2[num11 & 15];
                    } else if (RalvaTorConfig.sprite_useNokiaUI) {
                        temp_short[i++] = numArray[(num11 >> 4) & 15];
                        temp_short[i++] = numArray[num11 & 15];
                    } else {
                        temp_byte[i++] = (byte)((num11 >> 4) & 15);
                        temp_byte[i++] = (byte)(num11 & 15);
                    }
                }
            } else if (RalvaTorConfig.sprite_useEncodeFormatI4 && (this._data_format == ENCODE_FORMAT_I4)) {
                num2 += ((num2 & 3) == 0) ? 0 : 4;
                num2 = num2 >> 2;
                while (--num2 >= 0) {
                    int num12 = image[si++];
                    if (RalvaTorConfig.sprite_useCreateRGB) {
                        temp_int[i++] = numArray2[(num12 >> 6) & 3];
                        temp_int[i++] = numArray2[(num12 >> 4) & 3];
                        temp_int[i++] = numArray2[(num12 >> 2) & 3];
                        temp_int[i++] = numArray2[num12 & 3];
                    } else if (RalvaTorConfig.sprite_useNokiaUI) {
                        temp_short[i++] = numArray[(num12 >> 6) & 3];
                        temp_short[i++] = numArray[(num12 >> 4) & 3];
                        temp_short[i++] = numArray[(num12 >> 2) & 3];
                        temp_short[i++] = numArray[num12 & 3];
                    } else {
                        temp_byte[i++] = (byte)((num12 >> 6) & 3);
                        temp_byte[i++] = (byte)((num12 >> 4) & 3);
                        temp_byte[i++] = (byte)((num12 >> 2) & 3);
                        temp_byte[i++] = (byte)(num12 & 3);
                    }
                }
            } else if (RalvaTorConfig.sprite_useEncodeFormatI2 && (this._data_format == ENCODE_FORMAT_I2)) {
                num2 += ((num2 & 7) == 0) ? 0 : 8;
                num2 = num2 >> 3;
                while (--num2 >= 0) {
                    int num13 = image[si++];
                    if (RalvaTorConfig.sprite_useCreateRGB) {
                        temp_int[i++] = numArray2[(num13 >> 7) & 1];
                        temp_int[i++] = numArray2[(num13 >> 6) & 1];
                        temp_int[i++] = numArray2[(num13 >> 5) & 1];
                        temp_int[i++] = numArray2[(num13 >> 4) & 1];
                        temp_int[i++] = numArray2[(num13 >> 3) & 1];
                        temp_int[i++] = numArray2[(num13 >> 2) & 1];
                        temp_int[i++] = numArray2[(num13 >> 1) & 1];
                        temp_int[i++] = numArray2[num13 & 1];
                    } else if (RalvaTorConfig.sprite_useNokiaUI) {
                        temp_short[i++] = numArray[(num13 >> 7) & 1];
                        temp_short[i++] = numArray[(num13 >> 6) & 1];
                        temp_short[i++] = numArray[(num13 >> 5) & 1];
                        temp_short[i++] = numArray[(num13 >> 4) & 1];
                        temp_short[i++] = numArray[(num13 >> 3) & 1];
                        temp_short[i++] = numArray[(num13 >> 2) & 1];
                        temp_short[i++] = numArray[(num13 >> 1) & 1];
                        temp_short[i++] = numArray[num13 & 1];
                    } else {
                        temp_byte[i++] = (byte)((num13 >> 7) & 1);
                        temp_byte[i++] = (byte)((num13 >> 6) & 1);
                        temp_byte[i++] = (byte)((num13 >> 5) & 1);
                        temp_byte[i++] = (byte)((num13 >> 4) & 1);
                        temp_byte[i++] = (byte)((num13 >> 3) & 1);
                        temp_byte[i++] = (byte)((num13 >> 2) & 1);
                        temp_byte[i++] = (byte)((num13 >> 1) & 1);
                        temp_byte[i++] = (byte)(num13 & 1);
                    }
                }
            } else if (RalvaTorConfig.sprite_useEncodeFormatI256 && (this._data_format == ENCODE_FORMAT_I256)) {
                while (--num2 >= 0) {
                    if (RalvaTorConfig.sprite_useCreateRGB) {
                        temp_int[i++] = numArray2[image[si++] & 255];
                    } else if (RalvaTorConfig.sprite_useNokiaUI) {
                        temp_short[i++] = numArray[image[si++] & 255];
                    } else {
                        temp_byte[i++] = (byte)(image[si++] & 255);
                    }
                }
            } else if (RalvaTorConfig.sprite_useEncodeFormatA256_I256 && (this._data_format == ENCODE_FORMAT_A256_I256)) {
                while (--num2 >= 0) {
                    if (RalvaTorConfig.sprite_useCreateRGB) {
                        temp_int[i++] = (((image[si++] & 255) << 24) | (numArray2[image[si++] & 255] & 16777215));
                    } else if (RalvaTorConfig.sprite_useNokiaUI) {
                        temp_short[i++] = (short)(((image[si++] & 240) << 8) | (numArray[image[si++] & 255] & 4095));
                    } else {
                        temp_byte[i++] = (byte)(image[++si] & 255);
                        si++;
                    }
                }
            } else if (RalvaTorConfig.sprite_useEncodeFormatA8_I32 && (this._data_format == ENCODE_FORMAT_A8_I32)) {
                while (--num2 >= 0) {
                    if (RalvaTorConfig.sprite_useCreateRGB) {
                        temp_int[i++] = (((image[si] & 224) << 24) | (numArray2[image[si] & 31] & 16777215));
                    } else if (RalvaTorConfig.sprite_useNokiaUI) {
                        temp_short[i++] = (short)(((image[si] & 224) << 8) | (numArray[image[si] & 31] & 4095));
                    } else {
                        temp_byte[i++] = (byte)(image[si] & 31);
                    }
                    si++;
                }
            } else if (RalvaTorConfig.sprite_useEncodeFormatA32_I8 && (this._data_format == ENCODE_FORMAT_A32_I8)) {
                while (--num2 >= 0) {
                    if (RalvaTorConfig.sprite_useCreateRGB) {
                        temp_int[i++] = (((image[si] & 248) << 24) | (numArray2[image[si] & 7] & 16777215));
                    } else if (RalvaTorConfig.sprite_useNokiaUI) {
                        temp_short[i++] = (short)(((image[si] & 240) << 8) | (numArray[image[si] & 7] & 4095));
                    } else {
                        temp_byte[i++] = (byte)(image[si] & 7);
                    }
                    si++;
                }
            } else if (RalvaTorConfig.sprite_useEncodeFormatA256_I64 && (this._data_format == ENCODE_FORMAT_A256_I64)) {
                int num15 = 0;
                GetPixelBuffer_int(null); // the indices are unpacked into temp_int in every mode
                while (i < num2) {
                    switch (num15) {
                        case 0:
                            temp_int[i] = (image[si] & 252) >> 2;
                            i++;
                            break;

                        case 1:
                            {
                                temp_int[i] = (image[si] & 3) << 4;
                                int index = ++si;
                                temp_int[i] |= (image[index] & 240) >> 4;
                                i++;
                                break;
                            }
                        case 2:
                            {
                                temp_int[i] = (image[si] & 15) << 2;
                                int index = ++si;
                                temp_int[i] |= (image[index] & 192) >> 6;
                                i++;
                                break;
                            }
                        case 3:
                            temp_int[i] = image[si] & 63;
                            i++;
                            si++;
                            num15 = -1;
                            break;
                    }
                    num15++;
                }
                i = 0;
                while (--num2 >= 0) {
                    if (RalvaTorConfig.sprite_useCreateRGB) {
                        temp_int[i] = (((image[si++] & 255) << 24) | (numArray2[temp_int[i] & 255] & 16777215));
                        i++;
                    } else if (RalvaTorConfig.sprite_useNokiaUI) {
                        temp_short[i] = (short)(((image[si++] & 240) << 8) | (numArray[temp_int[i] & 255] & 4095));
                        i++;
                    } else {
                        temp_byte[i] = (byte)temp_int[i];
                        i++;
                    }
                }
            } else if (RalvaTorConfig.sprite_useEncodeFormatA256_I128 && (this._data_format == ENCODE_FORMAT_A256_I128)) {
                int num16 = 0;
                GetPixelBuffer_int(null); // the indices are unpacked into temp_int in every mode
                while (i < num2) {
                    switch (num16) {
                        case 0:
                            temp_int[i] = (image[si] & 254) >> 1;
                            i++;
                            break;

                        case 1:
                            {
                                temp_int[i] = (image[si] & 1) << 6;
                                int index = ++si;
                                temp_int[i] |= (image[index] & 252) >> 2;
                                i++;
                                break;
                            }
                        case 2:
                            {
                                temp_int[i] = (image[si] & 3) << 5;
                                int index = ++si;
                                temp_int[i] |= (image[index] & 248) >> 3;
                                i++;
                                break;
                            }
                        case 3:
                            {
                                temp_int[i] = (image[si] & 7) << 4;
                                int index = ++si;
                                temp_int[i] |= (image[index] & 240) >> 4;
                                i++;
                                break;
                            }
                        case 4:
                            {
                                temp_int[i] = (image[si] & 15) << 3;
                                int index = ++si;
                                temp_int[i] |= (image[index] & 224) >> 5;
                                i++;
                                break;
                            }
                        case 5:
                            {
                                temp_int[i] = (image[si] & 31) << 2;
                                int index = ++si;
                                temp_int[i] |= (image[index] & 192) >> 6;
                                i++;
                                break;
                            }
                        case 6:
                            {
                                temp_int[i] = (image[si] & 63) << 1;
                                int index = ++si;
                                temp_int[i] |= (image[index] & 128) >> 7;
                                i++;
                                break;
                            }
                        case 7:
                            temp_int[i] = image[si] & 127;
                            si++;
                            i++;
                            num16 = -1;
                            break;
                    }
                    num16++;
                }
                i = 0;
                while (--num2 >= 0) {
                    if (RalvaTorConfig.sprite_useCreateRGB) {
                        temp_int[i] = (((image[si++] & 255) << 24) | (numArray2[temp_int[i] & 255] & 16777215));
                        i++;
                    } else if (RalvaTorConfig.sprite_useNokiaUI) {
                        temp_short[i] = (short)(((image[si++] & 240) << 8) | (numArray[temp_int[i] & 255] & 4095));
                        i++;
                    } else {
                        temp_byte[i] = (byte)temp_int[i];
                        i++;
                    }
                }
            } else if (RalvaTorConfig.sprite_useEncodeFormatA256_I64RLE && (this._data_format == ENCODE_FORMAT_A256_I64RLE)) {
                while (i < num2) {
                    int num17 = image[si++] & 255;
                    if (RalvaTorConfig.sprite_useCreateRGB) {
                        num3 = numArray2[num17 & this._i64rle_color_mask];
                    } else if (RalvaTorConfig.sprite_useNokiaUI) {
                        num4 = numArray[num17 & this._i64rle_color_mask];
                    } else {
                        num5 = (byte)(num17 & this._i64rle_color_mask);
                    }
                    num17 = num17 >> this._i64rle_color_bits;
                    while (num17-- >= 0) {
                        if (RalvaTorConfig.sprite_useCreateRGB) {
                            temp_int[i++] = num3;
                        } else if (RalvaTorConfig.sprite_useNokiaUI) {
                            temp_short[i++] = num4;
                        } else {
                            temp_byte[i++] = num5;
                        }
                    }
                }
                i = 0;
                while (i < num2) {
                    int num18 = image[si++] & 255;
                    if (num18 == 254) {
                        int num19 = image[si++] & 255;
                        num18 = image[si++] & 255;
                        while (num19-- > 0) {
                            if (RalvaTorConfig.sprite_useCreateRGB) {
                                temp_int[i] = ((num18 << 24) | (temp_int[i] & 16777215));
                                i++;
                            } else if (RalvaTorConfig.sprite_useNokiaUI) {
                                temp_short[i] = (short)(((num18 & 240) << 8) | (temp_short[i] & 4095));
                                i++;
                            } else {
                                i++;
                            }
                        }
                    } else if (RalvaTorConfig.sprite_useCreateRGB) {
                        temp_int[i] = ((num18 << 24) | (temp_int[i] & 16777215));
                        i++;
                    } else if (RalvaTorConfig.sprite_useNokiaUI) {
                        temp_short[i] = (short)(((num18 & 240) << 8) | (temp_short[i] & 4095));
                        i++;
                    } else {
                        i++;
                    }
                }
            } else if (RalvaTorConfig.sprite_useEncodeFormatA256_I127RLE && (this._data_format == ENCODE_FORMAT_A256_I127RLE)) {
                while (i < num2) {
                    int num20 = image[si++] & 255;
                    if (num20 > 127) {
                        int num21 = image[si++] & 255;
                        if (RalvaTorConfig.sprite_useCreateRGB) {
                            num3 = numArray2[num21];
                        } else if (RalvaTorConfig.sprite_useNokiaUI) {
                            num4 = numArray[num21];
                        } else {
                            num5 = (byte)num21;
                        }
                        num20 -= 128;
                        while (num20-- > 0) {
                            if (RalvaTorConfig.sprite_useCreateRGB) {
                                temp_int[i++] = num3;
                            } else if (RalvaTorConfig.sprite_useNokiaUI) {
                                temp_short[i++] = num4;
                            } else {
                                temp_byte[i++] = num5;
                            }
                        }
                    } else if (RalvaTorConfig.sprite_useCreateRGB) {
                        temp_int[i++] = numArray2[num20];
                    } else if (RalvaTorConfig.sprite_useNokiaUI) {
                        temp_short[i++] = numArray[num20];
                    } else {
                        temp_byte[i++] = (byte)num20;
                    }
                }
                i = 0;
                while (i < num2) {
                    int num22 = image[si++] & 255;
                    if (num22 == 254) {
                        int num23 = image[si++] & 255;
                        num22 = image[si++] & 255;
                        while (num23-- > 0) {
                            if (RalvaTorConfig.sprite_useCreateRGB) {
                                temp_int[i] = ((num22 << 24) | (temp_int[i] & 16777215));
                                i++;
                            } else if (RalvaTorConfig.sprite_useNokiaUI) {
                                temp_short[i] = (short)(((num22 & 240) << 8) | (temp_short[i] & 4095));
                                i++;
                            } else {
                                i++;
                            }
                        }
                    } else if (RalvaTorConfig.sprite_useCreateRGB) {
                        temp_int[i] = ((num22 << 24) | (temp_int[i] & 16777215));
                        i++;
                    } else if (RalvaTorConfig.sprite_useNokiaUI) {
                        temp_short[i] = (short)(((num22 & 240) << 8) | (temp_short[i] & 4095));
                        i++;
                    } else {
                        i++;
                    }
                }
            } else if (RalvaTorConfig.sprite_useEncodeFormatA256_I256RLE && (this._data_format == ENCODE_FORMAT_A256_I256RLE)) {
                while (i < num2) {
                    int num24 = image[si++] & 255;
                    if (num24 > 127) {
                        for (num24 -= 128; num24-- > 0; ) {
                            if (RalvaTorConfig.sprite_useCreateRGB) {
                                temp_int[i++] = numArray2[image[si++] & 255];
                            } else if (RalvaTorConfig.sprite_useNokiaUI) {
                                temp_short[i++] = numArray[image[si++] & 255];
                            } else {
                                temp_byte[i++] = (byte)(image[si++] & 255);
                            }
                        }
                        continue;
                    }
                    if (RalvaTorConfig.sprite_useCreateRGB) {
                        num3 = numArray2[image[si++] & 255];
                    } else if (RalvaTorConfig.sprite_useNokiaUI) {
                        num4 = numArray[image[si++] & 255];
                    } else {
                        num5 = (byte)(image[si++] & 255);
                    }
                    while (num24-- > 0) {
                        if (RalvaTorConfig.sprite_useCreateRGB) {
                            temp_int[i++] = num3;
                        } else if (RalvaTorConfig.sprite_useNokiaUI) {
                            temp_short[i++] = num4;
                        } else {
                            temp_byte[i++] = num5;
                        }
                    }
                }
                i = 0;
                while (i < num2) {
                    int num25 = image[si++] & 255;
                    if (num25 == 254) {
                        int num26 = image[si++] & 255;
                        num25 = image[si++] & 255;
                        while (num26-- > 0) {
                            if (RalvaTorConfig.sprite_useCreateRGB) {
                                temp_int[i] = ((num25 << 24) | (temp_int[i] & 16777215));
                                i++;
                            } else if (RalvaTorConfig.sprite_useNokiaUI) {
                                temp_short[i] = (short)(((num25 & 240) << 8) | (temp_short[i] & 4095));
                                i++;
                            } else {
                                i++;
                            }
                        }
                    } else if (RalvaTorConfig.sprite_useCreateRGB) {
                        temp_int[i] = ((num25 << 24) | (temp_int[i] & 16777215));
                        i++;
                    } else if (RalvaTorConfig.sprite_useNokiaUI) {
                        temp_short[i] = (short)(((num25 & 240) << 8) | (temp_short[i] & 4095));
                        i++;
                    } else {
                        i++;
                    }
                }
            } else {
                switch (this._data_format) {
                    case ENCODE_FORMAT_I2:
                        System.Console.WriteLine("    --> ENCODE_FORMAT_I2");
                        break;
                    case ENCODE_FORMAT_I4:
                        System.Console.WriteLine("    --> ENCODE_FORMAT_I4");
                        break;
                    case ENCODE_FORMAT_I16:
                        System.Console.WriteLine("    --> ENCODE_FORMAT_I16");
                        break;
                    case ENCODE_FORMAT_I256:
                        System.Console.WriteLine("    --> ENCODE_FORMAT_I256");
                        break;
                    case ENCODE_FORMAT_I64RLE:
                        System.Console.WriteLine("    --> ENCODE_FORMAT_I64RLE");
                        break;
                    case ENCODE_FORMAT_I127RLE:
                        System.Console.WriteLine("    --> ENCODE_FORMAT_I127RLE");
                        break;
                    case ENCODE_FORMAT_I256RLE:
                        System.Console.WriteLine("    --> ENCODE_FORMAT_I256RLE");
                        break;
                    case ENCODE_FORMAT_A256_I64RLE:
                        System.Console.WriteLine("    --> ENCODE_FORMAT_A256_I64RLE");
                        break;
                    case ENCODE_FORMAT_A256_I127RLE:
                        System.Console.WriteLine("    --> ENCODE_FORMAT_A256_I127RLE");
                        break;
                    case ENCODE_FORMAT_A256_I256RLE:
                        System.Console.WriteLine("    --> ENCODE_FORMAT_A256_I256RLE");
                        break;
                    case ENCODE_FORMAT_A256_I64:
                        System.Console.WriteLine("    --> ENCODE_FORMAT_A256_I64");
                        break;
                    case ENCODE_FORMAT_A256_I128:
                        System.Console.WriteLine("    --> ENCODE_FORMAT_A256_I128");
                        break;
                    case ENCODE_FORMAT_A256_I256:
                        System.Console.WriteLine("    --> ENCODE_FORMAT_A256_I256");
                        break;
                    case ENCODE_FORMAT_A8_I32:
                        System.Console.WriteLine("    --> ENCODE_FORMAT_A8_I32");
                        break;
                    case ENCODE_FORMAT_A32_I8:
                        System.Console.WriteLine("    --> ENCODE_FORMAT_A32_I8");
                        break;
                }
                RalvaTor.Assert(false, "ERROR : sprite encoding for " + Integer.toHexString(this._data_format) + " is not enabled. Check sprite_useEncodeFormat in RalvatorConfiguration");
            }
            if (RalvaTorConfig.sprite_useBugFixImageOddSize) {
                int num27;
                int num28;
                if (RalvaTorConfig.sprite_useCreateRGB) {
                    num3 = 0;
                    for (num27 = 0; num27 < this._pal_int[0].Length; num27++) {
                        if ((this._pal_int[0][num27] >> 24) == 0) {
                            num3 = num27;
                            break;
                        }
                    }
                } else if (RalvaTorConfig.sprite_useNokiaUI) {
                    num4 = 0;
                    for (num27 = 0; num27 < this._pal_short[0].Length; num27++) {
                        if ((this._pal_short[0][num27] & 0xF000) == 0) {
                            num4 = (short)num27;
                            break;
                        }
                    }
                } else {
                    num5 = 0;
                    for (num27 = 0; num27 < this._pal_int[0].Length; num27++) {
                        if ((this._pal_int[0][num27] >> 24) == 0) {
                            num5 = (byte)num27;
                            break;
                        }
                    }
                }
                int num29 = sizeX + (sizeX % 2);
                int num30 = sizeY + (sizeY % 2);
                if (num30 != sizeY) {
                    for (num28 = 0; num28 < num29; num28++) {
                        if (RalvaTorConfig.sprite_useCreateRGB) {
                            temp_int[(sizeY * num29) + num28] = num3;
                        } else if (RalvaTorConfig.sprite_useNokiaUI) {
                            temp_short[(sizeY * num29) + num28] = num4;
                        } else {
                            temp_byte[(sizeY * num29) + num28] = num5;
                        }
                    }
                }
                num27 = sizeY - 1;
                while (num27 >= 0) {
                    if (RalvaTorConfig.sprite_useCreateRGB) {
                        Array.Copy(temp_int, (sizeX * num27), temp_int, (num29 * num27), sizeX);
                        if (num29 != sizeX) {
                            temp_int[(num27 * num29) + sizeX] = num3;
                        }
                    } else if (RalvaTorConfig.sprite_useNokiaUI) {
                        Array.Copy(temp_short, (sizeX * num27), temp_short, (num29 * num27), sizeX);
                        if (num29 != sizeX) {
                            temp_short[(num27 * num29) + sizeX] = num4;
                        }
                    } else {
                        Array.Copy(temp_byte, (sizeX * num27), temp_byte, (num29 * num27), sizeX);
                        if (num29 != sizeX) {
                            temp_byte[(num27 * num29) + sizeX] = num5;
                        }
                    }
                    num27--;
                }
            }
            return true;
        }

        private void DecodeImageToByteArray(byte[] dest, int module, bool img2dRGBA, bool half) {
            if (!IsModuleDataValid(module)) {
                return;
            }

            int moduleWidth = this.GetModuleWidth(module);
            int moduleHeight = this.GetModuleHeight(module);
            if (dest == null) {
                return;
            }
            byte[] buffer = dest;
            int num4 = img2dRGBA ? 4 : 3;
            if (!this.DecodeImage_Algorithm(this.GetModuleData(module), this.GetStartModuleData(module, 0), moduleWidth, moduleHeight)) {
                return;
            }
            int num5 = 0;
            if (RalvaTorConfig.sprite_useCreateRGB) {
                for (int k = 0; k < moduleHeight; k++) {
                    for (int m = 0; m < moduleWidth; m++) {
                        int index = m + (k * moduleWidth);
                        buffer[index * num4] = (byte)(temp_int[index] & 255);
                        buffer[(index * num4) + 1] = (byte)((temp_int[index] >> 8) & 255);
                        buffer[(index * num4) + 2] = (byte)((temp_int[index] >> 0x10) & 255);
                        if (num4 == 4) {
                            buffer[(index * num4) + 3] = (byte)((temp_int[index] >> 0x18) & 255);
                        }
                    }
                }
                if (temp_int == null) {
                    temp_int = new int[RalvaTorConfig.TMP_BUFFER_SIZE];
                }
            } else {
                return;
            }
            int num12 = moduleWidth >> 1;
            int num13 = moduleHeight >> 1;
            if (half) {
                for (int num14 = 0; num14 < num13; num14++) {
                    for (int num15 = 0; num15 < num12; num15++) {
                        int index = ((num14 * 2) * num4 * moduleWidth) + (num15 * 2 * num4);
                        int num18 = buffer[index] & 255;
                        int num20 = buffer[index + 1] & 255;
                        int num22 = buffer[index + 2] & 255;
                        int num24 = 0;
                        if (num4 == 4) {
                            num24 = buffer[index + 3] & 255;
                        }
                        index = index + num4;
                        int num27 = buffer[index] & 255;
                        int num29 = buffer[index + 1] & 255;
                        int num31 = buffer[index + 2] & 255;
                        int num33 = 0;
                        if (num4 == 4) {
                            num33 = buffer[index + 3] & 255;
                        }
                        index = ((((num14 * 2) + 1) * num4 * moduleWidth) + (num15 * 2 * num4));
                        int num18_TEMP = buffer[index] & 255;
                        int num20_TEMP = buffer[index + 1] & 255;
                        int num22_TEMP = buffer[index + 2] & 255;
                        int num24_TEMP = 0;
                        if (num4 == 4) {
                            num24_TEMP = buffer[index + 3] & 255;
                        }
                        index = index + num4;
                        int num27_TEMP = buffer[index] & 255;
                        int num29_TEMP = buffer[index + 1] & 255;
                        int num31_TEMP = buffer[index + 2] & 255;
                        int num33_TEMP = 0;
                        if (num4 == 4) {
                            num33_TEMP = buffer[index + 3] & 255;
                        }
                        int num18_d = (num18 + num27 + num18_TEMP + num27_TEMP) >> 2;
                        int num20_d = (num20 + num29 + num20_TEMP + num29_TEMP) >> 2;
                        int num22_d = (num22 + num31 + num22_TEMP + num31_TEMP) >> 2;
                        int num24_d = (num24 + num33 + num24_TEMP + num33_TEMP) >> 2;
                        buffer[num5++] = (byte)(num18_d & 255);
                        buffer[num5++] = (byte)(num20_d & 255);
                        buffer[num5++] = (byte)(num22_d & 255);
                        if (num4 == 4) {
                            buffer[num5++] = (byte)(num24_d & 255);
                        }
                    }
                }
            }
        }
        
        public static void SetTempBuffer(object pArray) {
            if (pArray is int[]) {
                temp_int = (int[])pArray;
            } else if (pArray is short[]) {
                temp_short = (short[])pArray;
            } else {
                temp_byte = (byte[])pArray;
            }
        }

        public static byte[] ConvertEncoding_I256_I256RLE(byte[] input) {
            return ConvertEncoding_I256_I256RLE(false, input, 0, input.Length);
        }

        public static byte[] ConvertEncoding_I256_I256RLE(bool bSafe, byte[] input, int inOffset, int inSize) {
            RalvaTor.Assert(input != null, "ConvertEncoding_I256_I256RLE: in array is null!");
            RalvaTor.Assert((inOffset + inSize) <= input.Length, "ConvertEncoding_I256_I256RLE: in array size does not match passed size and offset!");
            byte[] buffer = null;
            int outOffset;
            if (bSafe) {
                buffer = new byte[inSize];
                outOffset = 0;
            } else {
                buffer = input;
                outOffset = inOffset;
            }
            int length = ConvertEncoding_I256_I256RLE(input, inOffset, inSize, buffer, outOffset);
            byte[] destinationArray = new byte[length];
            Array.Copy(buffer, outOffset, destinationArray, 0, length);
            return destinationArray;
        }

        public static int ConvertEncoding_I256_I256RLE(byte[] input, byte[] output) {
            return ConvertEncoding_I256_I256RLE(input, 0, input.Length, output, 0);
        }
    }
}
