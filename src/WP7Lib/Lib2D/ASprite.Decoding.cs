/*
 * Unpacks a sprite module's encoded pixel bytes into a shared scratch buffer and turns that buffer
 * into byte arrays. DecodeImage_Algorithm reads bytes in the layout named by _data_format and
 * writes one entry per pixel. In the int mode (sprite_useCreateRGB) it writes palette colours to
 * temp_int, in the short mode (sprite_useNokiaUI) to temp_short, and otherwise bare palette
 * indices to temp_byte; the int mode wins when both flags are set. DecodeImageToByteArray calls it
 * and then, in the int mode only, splits temp_int into channel bytes and can shrink the result to
 * half size. The scratch buffers are static, so SetTempBuffer can swap them in and each decode
 * overwrites the previous result.
 */
using System;
using WP7Lib;
using WP7Lib.Util;

namespace WP7Lib.Lib2D {
    public partial class ASprite {
        /// <summary>
        /// Decodes sizeX*sizeY pixels read from image starting at offset si, writing them row by
        /// row from index 0 of the active scratch buffer. Returns false without touching any pixel
        /// when the current palette is missing in the int or short mode. Otherwise it returns true
        /// once the format branch and the optional odd-size padding have run.
        /// </summary>
        private bool DecodeImage_Algorithm(byte[] image, int si, int sizeX, int sizeY) {
            int i = 0;
            // The I256, A256_I256, A8_I32, A32_I8 and packed branches count this down as their
            // loop counter. The RLE branches and the first pass of the two-pass branches only
            // compare against it, which is why their second passes can reuse it.
            int pixelCount = sizeX * sizeY;
            short[] palShort = null;
            int[] palInt = null;
            int colorInt = 0;
            short colorShort = 0;
            byte colorByte = 0;
            // Lazily allocates the scratch array for the output mode at TMP_BUFFER_SIZE and keeps
            // it across calls, so a buffer installed through SetTempBuffer is used as is. The
            // assertion compares the module's unpadded pixel count with that array's length.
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
            // The two palette checks are independent, so with both mode flags set the short and
            // the int palette for _crt_pal must each exist. A missing palette table or a null
            // entry makes the call return false before any byte is read. Byte mode needs no
            // palette here.
            if (RalvaTorConfig.sprite_useNokiaUI) {
                if (this._pal_short == null) {
                    return false;
                }

                // _crt_pal selects which palette of the set supplies the colours for this decode.
                palShort = this._pal_short[this._crt_pal];
                if (palShort == null) {
                    return false;
                }
            }
            if (RalvaTorConfig.sprite_useCreateRGB) {
                if (this._pal_int == null) {
                    return false;
                }

                palInt = this._pal_int[this._crt_pal];
                if (palInt == null) {
                    return false;
                }
            }
            // I64RLE: every byte is one run. Its low bits, taken with _i64rle_color_mask, are the
            // palette index, and the bits above _i64rle_color_bits are the run length minus one,
            // because the post-decrement test writes code+1 pixels. With 6 colour bits and mask
            // 63, byte 197 gives index 5 and 197>>6 = 3, so four pixels of colour 5. Runs are
            // never split, so the last one can carry i past pixelCount.
            if (RalvaTorConfig.sprite_useEncodeFormatI64RLE && (this._data_format == ENCODE_FORMAT_I64RLE)) {
                while (i < pixelCount) {
                    int code = image[si++] & 255;
                    if (RalvaTorConfig.sprite_useCreateRGB) {
                        colorInt = palInt[code & this._i64rle_color_mask];
                    } else if (RalvaTorConfig.sprite_useNokiaUI) {
                        colorShort = palShort[code & this._i64rle_color_mask];
                    } else {
                        colorByte = (byte)(code & this._i64rle_color_mask);
                    }
                    code = code >> this._i64rle_color_bits;
                    while (code-- >= 0) {
                        if (RalvaTorConfig.sprite_useCreateRGB) {
                            temp_int[i++] = colorInt;
                        } else if (RalvaTorConfig.sprite_useNokiaUI) {
                            temp_short[i++] = colorShort;
                        } else {
                            temp_byte[i++] = colorByte;
                        }
                    }
                }
            } else if (RalvaTorConfig.sprite_useEncodeFormatI127RLE && (this._data_format == ENCODE_FORMAT_I127RLE)) {
                // I127RLE: a byte of 0..127 is one pixel with that palette index. A byte above 127
                // starts a run whose length is the byte minus 128 and whose index is the next
                // byte. For example 0x85 0x0A writes five pixels of index 10, while 0x80 consumes
                // two bytes and writes nothing. Literal indices are limited to 0..127, but run
                // indices may use 0..255.
                while (i < pixelCount) {
                    int code = image[si++] & 255;
                    if (code > 127) {
                        int colorIndex = image[si++] & 255;
                        if (RalvaTorConfig.sprite_useCreateRGB) {
                            colorInt = palInt[colorIndex];
                        } else if (RalvaTorConfig.sprite_useNokiaUI) {
                            colorShort = palShort[colorIndex];
                        } else {
                            colorByte = (byte)colorIndex;
                        }
                        code -= 128;
                        while (code-- > 0) {
                            if (RalvaTorConfig.sprite_useCreateRGB) {
                                temp_int[i++] = colorInt;
                            } else if (RalvaTorConfig.sprite_useNokiaUI) {
                                temp_short[i++] = colorShort;
                            } else {
                                temp_byte[i++] = colorByte;
                            }
                        }
                    } else if (RalvaTorConfig.sprite_useCreateRGB) {
                        temp_int[i++] = palInt[code];
                    } else if (RalvaTorConfig.sprite_useNokiaUI) {
                        temp_short[i++] = palShort[code];
                    } else {
                        temp_byte[i++] = (byte)code;
                    }
                }
            } else if (RalvaTorConfig.sprite_useEncodeFormatI256RLE && (this._data_format == ENCODE_FORMAT_I256RLE)) {
                // I256RLE uses pre-increment indexing: si, i and pixelCount are each lowered by
                // one. Each ++si then reads the next unread byte and each ++i is the slot being
                // written, and the loop stops once slot sizeX*sizeY-1 has been written.
                si--;
                i--;
                pixelCount--;
                while (i < pixelCount) {
                    // The count byte is read signed. A negative count means a literal run of
                    // count+128 index bytes, one per pixel, so 0x83 (-125) gives three literals.
                    // Zero or positive means the next byte is one index repeated count times, so
                    // 0x05 0x07 writes five pixels of index 7. Both loops are do-while, so a count
                    // of 0 or of 0x80 still writes one pixel.
                    int count = (sbyte)image[++si];
                    if (count < 0) {
                        count += 128;
                        do {
                            if (RalvaTorConfig.sprite_useCreateRGB) {
                                temp_int[++i] = palInt[image[++si] & 255];
                            } else if (RalvaTorConfig.sprite_useNokiaUI) {
                                temp_short[++i] = palShort[image[++si] & 255];
                            } else {
                                temp_byte[++i] = (byte)(image[++si] & 255);
                            }
                        } while (--count > 0);
                    } else {
                        if (RalvaTorConfig.sprite_useCreateRGB) {
                            colorInt = palInt[image[++si] & 255];
                        } else if (RalvaTorConfig.sprite_useNokiaUI) {
                            colorShort = palShort[image[++si] & 255];
                        } else {
                            colorByte = (byte)(image[++si] & 255);
                        }
                        do {
                            if (RalvaTorConfig.sprite_useCreateRGB) {
                                temp_int[++i] = colorInt;
                            } else if (RalvaTorConfig.sprite_useNokiaUI) {
                                temp_short[++i] = colorShort;
                            } else {
                                temp_byte[++i] = colorByte;
                            }
                        } while (--count > 0);
                    }
                }
            } else if (RalvaTorConfig.sprite_useEncodeFormatI16 && (this._data_format == ENCODE_FORMAT_I16)) {
                // I16 packs two pixels per byte, high nibble first. An odd pixel count is raised
                // by 2 before halving, which rounds the byte count up. For 5 pixels that is
                // (5+2)>>1 = 3 bytes, and six entries are written, the last being the low nibble
                // of the final byte.
                pixelCount += ((pixelCount & 1) == 0) ? 0 : 2;
                pixelCount = pixelCount >> 1;
                while (--pixelCount >= 0) {
                    // A C# byte is unsigned, so the value needs no mask before the nibble shifts.
                    int packed = image[si++];
                    if (RalvaTorConfig.sprite_useCreateRGB) {
                        temp_int[i++] = palInt[(packed >> 4) & 15];
                        temp_int[i++] = palInt[packed & 15];
                    } else if (RalvaTorConfig.sprite_useNokiaUI) {
                        temp_short[i++] = palShort[(packed >> 4) & 15];
                        temp_short[i++] = palShort[packed & 15];
                    } else {
                        temp_byte[i++] = (byte)((packed >> 4) & 15);
                        temp_byte[i++] = (byte)(packed & 15);
                    }
                }
            } else if (RalvaTorConfig.sprite_useEncodeFormatI4 && (this._data_format == ENCODE_FORMAT_I4)) {
                // I4 packs four 2-bit indices per byte, most significant pair first. A count not
                // divisible by 4 is rounded up to whole bytes, so 10 pixels read (10+4)>>2 = 3
                // bytes and write 12 entries, two past the module.
                pixelCount += ((pixelCount & 3) == 0) ? 0 : 4;
                pixelCount = pixelCount >> 2;
                while (--pixelCount >= 0) {
                    int packed = image[si++];
                    if (RalvaTorConfig.sprite_useCreateRGB) {
                        temp_int[i++] = palInt[(packed >> 6) & 3];
                        temp_int[i++] = palInt[(packed >> 4) & 3];
                        temp_int[i++] = palInt[(packed >> 2) & 3];
                        temp_int[i++] = palInt[packed & 3];
                    } else if (RalvaTorConfig.sprite_useNokiaUI) {
                        temp_short[i++] = palShort[(packed >> 6) & 3];
                        temp_short[i++] = palShort[(packed >> 4) & 3];
                        temp_short[i++] = palShort[(packed >> 2) & 3];
                        temp_short[i++] = palShort[packed & 3];
                    } else {
                        temp_byte[i++] = (byte)((packed >> 6) & 3);
                        temp_byte[i++] = (byte)((packed >> 4) & 3);
                        temp_byte[i++] = (byte)((packed >> 2) & 3);
                        temp_byte[i++] = (byte)(packed & 3);
                    }
                }
            } else if (RalvaTorConfig.sprite_useEncodeFormatI2 && (this._data_format == ENCODE_FORMAT_I2)) {
                // I2 packs eight 1-bit indices per byte, most significant bit first. For 10 pixels
                // it reads (10+8)>>3 = 2 bytes and writes 16 entries; only palette entries 0 and 1
                // are ever looked up.
                pixelCount += ((pixelCount & 7) == 0) ? 0 : 8;
                pixelCount = pixelCount >> 3;
                while (--pixelCount >= 0) {
                    int packed = image[si++];
                    if (RalvaTorConfig.sprite_useCreateRGB) {
                        temp_int[i++] = palInt[(packed >> 7) & 1];
                        temp_int[i++] = palInt[(packed >> 6) & 1];
                        temp_int[i++] = palInt[(packed >> 5) & 1];
                        temp_int[i++] = palInt[(packed >> 4) & 1];
                        temp_int[i++] = palInt[(packed >> 3) & 1];
                        temp_int[i++] = palInt[(packed >> 2) & 1];
                        temp_int[i++] = palInt[(packed >> 1) & 1];
                        temp_int[i++] = palInt[packed & 1];
                    } else if (RalvaTorConfig.sprite_useNokiaUI) {
                        temp_short[i++] = palShort[(packed >> 7) & 1];
                        temp_short[i++] = palShort[(packed >> 6) & 1];
                        temp_short[i++] = palShort[(packed >> 5) & 1];
                        temp_short[i++] = palShort[(packed >> 4) & 1];
                        temp_short[i++] = palShort[(packed >> 3) & 1];
                        temp_short[i++] = palShort[(packed >> 2) & 1];
                        temp_short[i++] = palShort[(packed >> 1) & 1];
                        temp_short[i++] = palShort[packed & 1];
                    } else {
                        temp_byte[i++] = (byte)((packed >> 7) & 1);
                        temp_byte[i++] = (byte)((packed >> 6) & 1);
                        temp_byte[i++] = (byte)((packed >> 5) & 1);
                        temp_byte[i++] = (byte)((packed >> 4) & 1);
                        temp_byte[i++] = (byte)((packed >> 3) & 1);
                        temp_byte[i++] = (byte)((packed >> 2) & 1);
                        temp_byte[i++] = (byte)((packed >> 1) & 1);
                        temp_byte[i++] = (byte)(packed & 1);
                    }
                }
            } else if (RalvaTorConfig.sprite_useEncodeFormatI256 && (this._data_format == ENCODE_FORMAT_I256)) {
                // I256 holds one palette index per byte, so exactly pixelCount bytes are read.
                while (--pixelCount >= 0) {
                    if (RalvaTorConfig.sprite_useCreateRGB) {
                        temp_int[i++] = palInt[image[si++] & 255];
                    } else if (RalvaTorConfig.sprite_useNokiaUI) {
                        temp_short[i++] = palShort[image[si++] & 255];
                    } else {
                        temp_byte[i++] = (byte)(image[si++] & 255);
                    }
                }
            } else if (RalvaTorConfig.sprite_useEncodeFormatA256_I256 && (this._data_format == ENCODE_FORMAT_A256_I256)) {
                // A256_I256 holds two bytes per pixel, alpha then index. C# evaluates the left
                // operand of | first, so the first si++ reads the alpha and the second reads the
                // index. In int mode bytes 0x80 0x03 give 0x80000000 | (palInt[3] & 0xFFFFFF), so
                // the palette's own top byte is replaced. The short mode keeps the alpha's top
                // four bits in bits 12..15 over the entry's low 12 bits.
                while (--pixelCount >= 0) {
                    if (RalvaTorConfig.sprite_useCreateRGB) {
                        temp_int[i++] = (((image[si++] & 255) << 24) | (palInt[image[si++] & 255] & 16777215));
                    } else if (RalvaTorConfig.sprite_useNokiaUI) {
                        temp_short[i++] = (short)(((image[si++] & 240) << 8) | (palShort[image[si++] & 255] & 4095));
                    } else {
                        // Byte mode needs only the index: ++si reads the second byte of the pair
                        // and the si++ below steps past it.
                        temp_byte[i++] = (byte)(image[++si] & 255);
                        si++;
                    }
                }
            } else if (RalvaTorConfig.sprite_useEncodeFormatA8_I32 && (this._data_format == ENCODE_FORMAT_A8_I32)) {
                // A8_I32 packs both values into one byte: the top three bits (mask 224) stay as
                // the top bits of the alpha, and the low five bits (mask 31) index up to 32
                // palette entries. Byte 0xE3 gives alpha 0xE0 over entry 3 in int mode; in short
                // mode the same three bits land in bits 13..15. si advances once per pixel after
                // the mode branch because both fields share one byte.
                while (--pixelCount >= 0) {
                    if (RalvaTorConfig.sprite_useCreateRGB) {
                        temp_int[i++] = (((image[si] & 224) << 24) | (palInt[image[si] & 31] & 16777215));
                    } else if (RalvaTorConfig.sprite_useNokiaUI) {
                        temp_short[i++] = (short)(((image[si] & 224) << 8) | (palShort[image[si] & 31] & 4095));
                    } else {
                        temp_byte[i++] = (byte)(image[si] & 31);
                    }
                    si++;
                }
            } else if (RalvaTorConfig.sprite_useEncodeFormatA32_I8 && (this._data_format == ENCODE_FORMAT_A32_I8)) {
                // A32_I8 uses the same single-byte layout with five alpha bits (mask 248) and a
                // three-bit index (mask 7), so byte 0xF9 gives alpha 0xF8 over entry 1. The short
                // mode keeps only the top four alpha bits (mask 240).
                while (--pixelCount >= 0) {
                    if (RalvaTorConfig.sprite_useCreateRGB) {
                        temp_int[i++] = (((image[si] & 248) << 24) | (palInt[image[si] & 7] & 16777215));
                    } else if (RalvaTorConfig.sprite_useNokiaUI) {
                        temp_short[i++] = (short)(((image[si] & 240) << 8) | (palShort[image[si] & 7] & 4095));
                    } else {
                        temp_byte[i++] = (byte)(image[si] & 7);
                    }
                    si++;
                }
            } else if (RalvaTorConfig.sprite_useEncodeFormatA256_I64 && (this._data_format == ENCODE_FORMAT_A256_I64)) {
                // A256_I64 runs in two passes. First, 6-bit indices packed four to every three
                // bytes, high bits first across byte boundaries, are unpacked into temp_int. Then
                // one alpha byte per pixel is read from where that pass left si. phase is the slot
                // within the current three-byte group, and only phases 1, 2 and 3 move si. Bytes
                // 0x04 0x10 0x83 split as 000001 000001 000010 000011, i.e. indices 1, 1, 2, 3.
                int phase = 0;
                GetPixelBuffer_int(null); // the indices are unpacked into temp_int in every mode
                while (i < pixelCount) {
                    switch (phase) {
                        case 0:
                            // Phase 0 takes the top six bits of the group's first byte and leaves
                            // si on it for phase 1.
                            temp_int[i] = (image[si] & 252) >> 2;
                            i++;
                            break;

                        case 1:
                            {
                                // This index straddles two bytes: the current byte's low two bits
                                // become its top bits and the next byte's top four bits its low
                                // bits.
                                temp_int[i] = (image[si] & 3) << 4;
                                temp_int[i] |= (image[++si] & 240) >> 4;
                                i++;
                                break;
                            }
                        case 2:
                            {
                                // The second byte's low four bits and the third byte's top two
                                // bits.
                                temp_int[i] = (image[si] & 15) << 2;
                                temp_int[i] |= (image[++si] & 192) >> 6;
                                i++;
                                break;
                            }
                        case 3:
                            // The last six bits of the group; si moves to the next group, and
                            // phase is set to -1 so the increment below restarts it at 0.
                            temp_int[i] = image[si] & 63;
                            i++;
                            si++;
                            phase = -1;
                            break;
                    }
                    phase++;
                }
                // Only the output index restarts; si stays where the unpacking stopped.
                i = 0;
                // Runs pixelCount times, since the first loop compared against it without changing
                // it. Each slot's index is read before that slot is overwritten, so the int
                // conversion can run in place. The short mode also reads its indices from
                // temp_int. Only the int and short modes consume alpha bytes; byte mode just
                // narrows each index.
                while (--pixelCount >= 0) {
                    if (RalvaTorConfig.sprite_useCreateRGB) {
                        temp_int[i] = (((image[si++] & 255) << 24) | (palInt[temp_int[i] & 255] & 16777215));
                        i++;
                    } else if (RalvaTorConfig.sprite_useNokiaUI) {
                        temp_short[i] = (short)(((image[si++] & 240) << 8) | (palShort[temp_int[i] & 255] & 4095));
                        i++;
                    } else {
                        temp_byte[i] = (byte)temp_int[i];
                        i++;
                    }
                }
            } else if (RalvaTorConfig.sprite_useEncodeFormatA256_I128 && (this._data_format == ENCODE_FORMAT_A256_I128)) {
                // A256_I128 follows the same two-pass plan with 7-bit indices packed eight to
                // every seven bytes. In phase k from 1 to 6, the index takes the current byte's
                // low k bits as its top bits and the next byte's top 7-k bits as its low bits.
                // Phase 0 takes the top seven bits of a group's first byte, and phase 7 takes the
                // low seven bits of its last byte, after which si moves on and phase restarts.
                int phase = 0;
                GetPixelBuffer_int(null); // the indices are unpacked into temp_int in every mode
                while (i < pixelCount) {
                    switch (phase) {
                        case 0:
                            temp_int[i] = (image[si] & 254) >> 1;
                            i++;
                            break;

                        case 1:
                            {
                                temp_int[i] = (image[si] & 1) << 6;
                                temp_int[i] |= (image[++si] & 252) >> 2;
                                i++;
                                break;
                            }
                        case 2:
                            {
                                temp_int[i] = (image[si] & 3) << 5;
                                temp_int[i] |= (image[++si] & 248) >> 3;
                                i++;
                                break;
                            }
                        case 3:
                            {
                                temp_int[i] = (image[si] & 7) << 4;
                                temp_int[i] |= (image[++si] & 240) >> 4;
                                i++;
                                break;
                            }
                        case 4:
                            {
                                temp_int[i] = (image[si] & 15) << 3;
                                temp_int[i] |= (image[++si] & 224) >> 5;
                                i++;
                                break;
                            }
                        case 5:
                            {
                                temp_int[i] = (image[si] & 31) << 2;
                                temp_int[i] |= (image[++si] & 192) >> 6;
                                i++;
                                break;
                            }
                        case 6:
                            {
                                temp_int[i] = (image[si] & 63) << 1;
                                temp_int[i] |= (image[++si] & 128) >> 7;
                                i++;
                                break;
                            }
                        case 7:
                            temp_int[i] = image[si] & 127;
                            si++;
                            i++;
                            phase = -1;
                            break;
                    }
                    phase++;
                }
                i = 0;
                // The same in-place alpha merge as the A256_I64 second pass, reading each index
                // slot before overwriting it.
                while (--pixelCount >= 0) {
                    if (RalvaTorConfig.sprite_useCreateRGB) {
                        temp_int[i] = (((image[si++] & 255) << 24) | (palInt[temp_int[i] & 255] & 16777215));
                        i++;
                    } else if (RalvaTorConfig.sprite_useNokiaUI) {
                        temp_short[i] = (short)(((image[si++] & 240) << 8) | (palShort[temp_int[i] & 255] & 4095));
                        i++;
                    } else {
                        temp_byte[i] = (byte)temp_int[i];
                        i++;
                    }
                }
            } else if (RalvaTorConfig.sprite_useEncodeFormatA256_I64RLE && (this._data_format == ENCODE_FORMAT_A256_I64RLE)) {
                // A256_I64RLE first decodes colours exactly like I64RLE, which leaves each pixel
                // with its palette entry's own alpha. An alpha stream starting right after the
                // colour runs then replaces that alpha.
                while (i < pixelCount) {
                    int code = image[si++] & 255;
                    if (RalvaTorConfig.sprite_useCreateRGB) {
                        colorInt = palInt[code & this._i64rle_color_mask];
                    } else if (RalvaTorConfig.sprite_useNokiaUI) {
                        colorShort = palShort[code & this._i64rle_color_mask];
                    } else {
                        colorByte = (byte)(code & this._i64rle_color_mask);
                    }
                    code = code >> this._i64rle_color_bits;
                    while (code-- >= 0) {
                        if (RalvaTorConfig.sprite_useCreateRGB) {
                            temp_int[i++] = colorInt;
                        } else if (RalvaTorConfig.sprite_useNokiaUI) {
                            temp_short[i++] = colorShort;
                        } else {
                            temp_byte[i++] = colorByte;
                        }
                    }
                }
                // The output index restarts at pixel 0, while si continues from the end of the
                // colour runs, where the alpha stream begins.
                i = 0;
                // Alpha byte 254 is an escape followed by a run length and the alpha to repeat, so
                // 254 10 0 gives ten pixels with alpha 0; any other byte is the alpha of one
                // pixel. A literal alpha of 254 must therefore be written as the run 254 1 254.
                // The int mode swaps the top byte and keeps RGB, the short mode puts the alpha's
                // top four bits over the low 12 bits, and byte mode only steps i past the pixel.
                while (i < pixelCount) {
                    int alpha = image[si++] & 255;
                    if (alpha == 254) {
                        int runLength = image[si++] & 255;
                        alpha = image[si++] & 255;
                        while (runLength-- > 0) {
                            if (RalvaTorConfig.sprite_useCreateRGB) {
                                temp_int[i] = ((alpha << 24) | (temp_int[i] & 16777215));
                                i++;
                            } else if (RalvaTorConfig.sprite_useNokiaUI) {
                                temp_short[i] = (short)(((alpha & 240) << 8) | (temp_short[i] & 4095));
                                i++;
                            } else {
                                i++;
                            }
                        }
                    } else if (RalvaTorConfig.sprite_useCreateRGB) {
                        temp_int[i] = ((alpha << 24) | (temp_int[i] & 16777215));
                        i++;
                    } else if (RalvaTorConfig.sprite_useNokiaUI) {
                        temp_short[i] = (short)(((alpha & 240) << 8) | (temp_short[i] & 4095));
                        i++;
                    } else {
                        i++;
                    }
                }
            } else if (RalvaTorConfig.sprite_useEncodeFormatA256_I127RLE && (this._data_format == ENCODE_FORMAT_A256_I127RLE)) {
                // Colours follow the I127RLE rules, and the alpha then follows the same 254-escape
                // stream as A256_I64RLE, read from where the colour data ends.
                while (i < pixelCount) {
                    int code = image[si++] & 255;
                    if (code > 127) {
                        int colorIndex = image[si++] & 255;
                        if (RalvaTorConfig.sprite_useCreateRGB) {
                            colorInt = palInt[colorIndex];
                        } else if (RalvaTorConfig.sprite_useNokiaUI) {
                            colorShort = palShort[colorIndex];
                        } else {
                            colorByte = (byte)colorIndex;
                        }
                        code -= 128;
                        while (code-- > 0) {
                            if (RalvaTorConfig.sprite_useCreateRGB) {
                                temp_int[i++] = colorInt;
                            } else if (RalvaTorConfig.sprite_useNokiaUI) {
                                temp_short[i++] = colorShort;
                            } else {
                                temp_byte[i++] = colorByte;
                            }
                        }
                    } else if (RalvaTorConfig.sprite_useCreateRGB) {
                        temp_int[i++] = palInt[code];
                    } else if (RalvaTorConfig.sprite_useNokiaUI) {
                        temp_short[i++] = palShort[code];
                    } else {
                        temp_byte[i++] = (byte)code;
                    }
                }
                i = 0;
                while (i < pixelCount) {
                    int alpha = image[si++] & 255;
                    if (alpha == 254) {
                        int runLength = image[si++] & 255;
                        alpha = image[si++] & 255;
                        while (runLength-- > 0) {
                            if (RalvaTorConfig.sprite_useCreateRGB) {
                                temp_int[i] = ((alpha << 24) | (temp_int[i] & 16777215));
                                i++;
                            } else if (RalvaTorConfig.sprite_useNokiaUI) {
                                temp_short[i] = (short)(((alpha & 240) << 8) | (temp_short[i] & 4095));
                                i++;
                            } else {
                                i++;
                            }
                        }
                    } else if (RalvaTorConfig.sprite_useCreateRGB) {
                        temp_int[i] = ((alpha << 24) | (temp_int[i] & 16777215));
                        i++;
                    } else if (RalvaTorConfig.sprite_useNokiaUI) {
                        temp_short[i] = (short)(((alpha & 240) << 8) | (temp_short[i] & 4095));
                        i++;
                    } else {
                        i++;
                    }
                }
            } else if (RalvaTorConfig.sprite_useEncodeFormatA256_I256RLE && (this._data_format == ENCODE_FORMAT_A256_I256RLE)) {
                // Unlike I256RLE, this colour stream reads the count unsigned. Above 127,
                // count-128 literal index bytes follow; from 0 to 127, one index byte follows and
                // is repeated count times. Bytes 0x82 5 6 give pixels 5 and 6, and 0x03 9 gives
                // three pixels of 9. Both loops test before writing, so a zero count writes
                // nothing, yet a zero repeat still consumes its index byte.
                while (i < pixelCount) {
                    int code = image[si++] & 255;
                    if (code > 127) {
                        for (code -= 128; code-- > 0; ) {
                            if (RalvaTorConfig.sprite_useCreateRGB) {
                                temp_int[i++] = palInt[image[si++] & 255];
                            } else if (RalvaTorConfig.sprite_useNokiaUI) {
                                temp_short[i++] = palShort[image[si++] & 255];
                            } else {
                                temp_byte[i++] = (byte)(image[si++] & 255);
                            }
                        }
                        // Skips the repeat path, which would otherwise read one more byte as a
                        // colour.
                        continue;
                    }
                    if (RalvaTorConfig.sprite_useCreateRGB) {
                        colorInt = palInt[image[si++] & 255];
                    } else if (RalvaTorConfig.sprite_useNokiaUI) {
                        colorShort = palShort[image[si++] & 255];
                    } else {
                        colorByte = (byte)(image[si++] & 255);
                    }
                    while (code-- > 0) {
                        if (RalvaTorConfig.sprite_useCreateRGB) {
                            temp_int[i++] = colorInt;
                        } else if (RalvaTorConfig.sprite_useNokiaUI) {
                            temp_short[i++] = colorShort;
                        } else {
                            temp_byte[i++] = colorByte;
                        }
                    }
                }
                i = 0;
                // The same escaped alpha stream as the other A256 RLE formats, starting after the
                // colour data.
                while (i < pixelCount) {
                    int alpha = image[si++] & 255;
                    if (alpha == 254) {
                        int runLength = image[si++] & 255;
                        alpha = image[si++] & 255;
                        while (runLength-- > 0) {
                            if (RalvaTorConfig.sprite_useCreateRGB) {
                                temp_int[i] = ((alpha << 24) | (temp_int[i] & 16777215));
                                i++;
                            } else if (RalvaTorConfig.sprite_useNokiaUI) {
                                temp_short[i] = (short)(((alpha & 240) << 8) | (temp_short[i] & 4095));
                                i++;
                            } else {
                                i++;
                            }
                        }
                    } else if (RalvaTorConfig.sprite_useCreateRGB) {
                        temp_int[i] = ((alpha << 24) | (temp_int[i] & 16777215));
                        i++;
                    } else if (RalvaTorConfig.sprite_useNokiaUI) {
                        temp_short[i] = (short)(((alpha & 240) << 8) | (temp_short[i] & 4095));
                        i++;
                    } else {
                        i++;
                    }
                }
            } else {
                // Reached when _data_format names a format whose config flag is off, or no format
                // listed here. A known format's name is printed to the console before the
                // assertion reports the code in hex.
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
            // Optional re-layout to even dimensions. The pad value is the index of the first entry
            // of palette 0 with zero alpha, or 0 when there is none. Int entries are tested on
            // their whole top byte, because >>24 keeps the sign and so is nonzero for any alpha of
            // 0x80 or more. Short entries are tested on their top nibble. The index itself, not
            // the palette colour, is what gets stored.
            if (RalvaTorConfig.sprite_useBugFixImageOddSize) {
                int index;
                int x;
                if (RalvaTorConfig.sprite_useCreateRGB) {
                    colorInt = 0;
                    for (index = 0; index < this._pal_int[0].Length; index++) {
                        if ((this._pal_int[0][index] >> 24) == 0) {
                            colorInt = index;
                            break;
                        }
                    }
                } else if (RalvaTorConfig.sprite_useNokiaUI) {
                    colorShort = 0;
                    for (index = 0; index < this._pal_short[0].Length; index++) {
                        if ((this._pal_short[0][index] & 0xF000) == 0) {
                            colorShort = (short)index;
                            break;
                        }
                    }
                } else {
                    // Byte mode also searches the int palette set, so _pal_int[0] must exist here
                    // even though this mode's decode used no palette.
                    colorByte = 0;
                    for (index = 0; index < this._pal_int[0].Length; index++) {
                        if ((this._pal_int[0][index] >> 24) == 0) {
                            colorByte = (byte)index;
                            break;
                        }
                    }
                }
                // Each size is rounded up to even, e.g. a 5x3 module becomes 6x4.
                int evenWidth = sizeX + (sizeX % 2);
                int evenHeight = sizeY + (sizeY % 2);
                // The pad row starts at offset sizeY*evenWidth, which is at or beyond the end of
                // the sizeX*sizeY source pixels, so it can be written before any row moves. For
                // 5x3 it fills entries 18..23, while the source ends at 14.
                if (evenHeight != sizeY) {
                    for (x = 0; x < evenWidth; x++) {
                        if (RalvaTorConfig.sprite_useCreateRGB) {
                            temp_int[(sizeY * evenWidth) + x] = colorInt;
                        } else if (RalvaTorConfig.sprite_useNokiaUI) {
                            temp_short[(sizeY * evenWidth) + x] = colorShort;
                        } else {
                            temp_byte[(sizeY * evenWidth) + x] = colorByte;
                        }
                    }
                }
                // Rows move from last to first because each row's new offset evenWidth*index is at
                // least its old offset sizeX*index; moving top-down would overwrite rows not yet
                // copied. For 5x3, row 2 moves 10..14 to 12..16 and gets its pad at 17, row 1
                // moves 5..9 to 6..10 with its pad at 11, and row 0 stays put with its pad at 5.
                // Array.Copy handles the overlap within one array. With an even width every copy
                // lands on itself and no pad column is written.
                index = sizeY - 1;
                while (index >= 0) {
                    if (RalvaTorConfig.sprite_useCreateRGB) {
                        Array.Copy(temp_int, (sizeX * index), temp_int, (evenWidth * index), sizeX);
                        if (evenWidth != sizeX) {
                            temp_int[(index * evenWidth) + sizeX] = colorInt;
                        }
                    } else if (RalvaTorConfig.sprite_useNokiaUI) {
                        Array.Copy(temp_short, (sizeX * index), temp_short, (evenWidth * index), sizeX);
                        if (evenWidth != sizeX) {
                            temp_short[(index * evenWidth) + sizeX] = colorShort;
                        }
                    } else {
                        Array.Copy(temp_byte, (sizeX * index), temp_byte, (evenWidth * index), sizeX);
                        if (evenWidth != sizeX) {
                            temp_byte[(index * evenWidth) + sizeX] = colorByte;
                        }
                    }
                    index--;
                }
            }
            return true;
        }

        /// <summary>
        /// Decodes one module into dest at 4 bytes per pixel when img2dRGBA is set, else 3, and can
        /// then reduce it to half size in place. dest must hold
        /// moduleWidth*moduleHeight*bytesPerPixel bytes. Nothing is written when the module data is
        /// invalid, dest is null, the palette is missing, or sprite_useCreateRGB is off.
        /// </summary>
        private void DecodeImageToByteArray(byte[] dest, int module, bool img2dRGBA, bool half) {
            if (!IsModuleDataValid(module)) {
                return;
            }

            int moduleWidth = this.GetModuleWidth(module);
            int moduleHeight = this.GetModuleHeight(module);
            if (dest == null) {
                return;
            }
            int bytesPerPixel = img2dRGBA ? 4 : 3;
            // The decoded pixels are left in the static scratch buffer, which the copy below reads
            // with a row stride of moduleWidth.
            if (!this.DecodeImage_Algorithm(this.GetModuleData(module), this.GetStartModuleData(module, 0), moduleWidth, moduleHeight)) {
                return;
            }
            int outIndex = 0;
            // Each int is split lowest byte first, so the top byte (alpha) becomes the fourth
            // channel. For example 0x80FF2010 becomes 0x10, 0x20, 0xFF and, with RGBA, 0x80. In
            // 3-byte mode the top byte is dropped.
            if (RalvaTorConfig.sprite_useCreateRGB) {
                for (int y = 0; y < moduleHeight; y++) {
                    for (int x = 0; x < moduleWidth; x++) {
                        int index = x + (y * moduleWidth);
                        dest[index * bytesPerPixel] = (byte)(temp_int[index] & 255);
                        dest[(index * bytesPerPixel) + 1] = (byte)((temp_int[index] >> 8) & 255);
                        dest[(index * bytesPerPixel) + 2] = (byte)((temp_int[index] >> 0x10) & 255);
                        if (bytesPerPixel == 4) {
                            dest[(index * bytesPerPixel) + 3] = (byte)((temp_int[index] >> 0x18) & 255);
                        }
                    }
                }
                if (temp_int == null) {
                    temp_int = new int[RalvaTorConfig.TMP_BUFFER_SIZE];
                }
            } else {
                // The short and byte modes have no conversion here, so dest is left as it was.
                return;
            }
            // Halving averages each 2x2 block per channel with truncation, e.g. 10, 11, 12 and 13
            // give 46>>2 = 11. An odd width or height drops its last column or row, so a 5x3
            // module yields 2x1 pixels.
            int halfWidth = moduleWidth >> 1;
            int halfHeight = moduleHeight >> 1;
            if (half) {
                for (int y = 0; y < halfHeight; y++) {
                    for (int x = 0; x < halfWidth; x++) {
                        // This is the byte offset of the block's top-left pixel. Output goes from
                        // the start of dest over the full-size data. The output offset
                        // y*halfWidth+x never exceeds its block's offset 2*y*moduleWidth+2*x, so
                        // no block is overwritten before it is read. Bytes beyond
                        // halfWidth*halfHeight*bytesPerPixel keep full-size data.
                        int index = ((y * 2) * bytesPerPixel * moduleWidth) + (x * 2 * bytesPerPixel);
                        int tl0 = dest[index] & 255;
                        int tl1 = dest[index + 1] & 255;
                        int tl2 = dest[index + 2] & 255;
                        // The fourth channel stays 0 in 3-byte mode and is never written back.
                        int tl3 = 0;
                        if (bytesPerPixel == 4) {
                            tl3 = dest[index + 3] & 255;
                        }
                        index = index + bytesPerPixel;
                        int tr0 = dest[index] & 255;
                        int tr1 = dest[index + 1] & 255;
                        int tr2 = dest[index + 2] & 255;
                        int tr3 = 0;
                        if (bytesPerPixel == 4) {
                            tr3 = dest[index + 3] & 255;
                        }
                        index = ((((y * 2) + 1) * bytesPerPixel * moduleWidth) + (x * 2 * bytesPerPixel));
                        int bl0 = dest[index] & 255;
                        int bl1 = dest[index + 1] & 255;
                        int bl2 = dest[index + 2] & 255;
                        int bl3 = 0;
                        if (bytesPerPixel == 4) {
                            bl3 = dest[index + 3] & 255;
                        }
                        index = index + bytesPerPixel;
                        int br0 = dest[index] & 255;
                        int br1 = dest[index + 1] & 255;
                        int br2 = dest[index + 2] & 255;
                        int br3 = 0;
                        if (bytesPerPixel == 4) {
                            br3 = dest[index + 3] & 255;
                        }
                        int avg0 = (tl0 + tr0 + bl0 + br0) >> 2;
                        int avg1 = (tl1 + tr1 + bl1 + br1) >> 2;
                        int avg2 = (tl2 + tr2 + bl2 + br2) >> 2;
                        int avg3 = (tl3 + tr3 + bl3 + br3) >> 2;
                        dest[outIndex++] = (byte)(avg0 & 255);
                        dest[outIndex++] = (byte)(avg1 & 255);
                        dest[outIndex++] = (byte)(avg2 & 255);
                        if (bytesPerPixel == 4) {
                            dest[outIndex++] = (byte)(avg3 & 255);
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Installs caller-supplied scratch storage, chosen by runtime type: an int[] replaces
        /// temp_int and a short[] replaces temp_short. Anything else is cast to byte[], so another
        /// array type throws InvalidCastException. Null clears temp_byte, which the next byte-mode
        /// decode reallocates at TMP_BUFFER_SIZE. A supplied array is used at its own length, which
        /// the decode's size assertion checks.
        /// </summary>
        public static void SetTempBuffer(object pArray) {
            if (pArray is int[]) {
                temp_int = (int[])pArray;
            } else if (pArray is short[]) {
                temp_short = (short[])pArray;
            } else {
                temp_byte = (byte[])pArray;
            }
        }

        /// <summary>
        /// Runs the conversion over the whole array with bSafe false, so input is overwritten by
        /// the output and a trimmed copy is returned. A null input throws at input.Length before
        /// the overload's assertion can run.
        /// </summary>
        public static byte[] ConvertEncoding_I256_I256RLE(byte[] input) {
            return ConvertEncoding_I256_I256RLE(false, input, 0, input.Length);
        }

        /// <summary>
        /// With bSafe the output goes to a new inSize-byte buffer and input is left alone, so the
        /// output must fit in inSize bytes. Without it the output is written into input from
        /// inOffset on. Either way, the length returned by the five-argument overload decides how
        /// many bytes are copied out.
        /// </summary>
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
            // Copies exactly length bytes, so callers get an array sized to the converted data
            // whichever buffer held it.
            byte[] destinationArray = new byte[length];
            Array.Copy(buffer, outOffset, destinationArray, 0, length);
            return destinationArray;
        }

        /// <summary>
        /// Converts all of input into output from offset 0 and returns the count that the
        /// five-argument overload reports. The output array is not resized.
        /// </summary>
        public static int ConvertEncoding_I256_I256RLE(byte[] input, byte[] output) {
            return ConvertEncoding_I256_I256RLE(input, 0, input.Length, output, 0);
        }
    }
}
