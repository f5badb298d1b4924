/*
 * Owns a native image representation: the constructor creates it and Dispose releases it. Besides
 * passthroughs for loading, saving, resizing and setting pixels, GetData copies the native pixel
 * buffer into a managed array of four bytes per pixel in R, G, B, A order. It uses the native
 * color order to find each channel and flips the rows vertically. Size queries report -1 on
 * failure, and GetData treats that as no image.
 */
using System;

namespace Brimeto.Vce.Data.Skp.SkpLib
{
    internal class ImageRep : SKPObject
    {
        public ImageRep()
        {
            ImageRepAPI.Create(out m_Handle);
        }

        /// <summary>
        /// Releases only a non-zero handle and then clears it, so a second Dispose makes no native
        /// call.
        /// </summary>
        public override void Dispose()
        {
            if (m_Handle != IntPtr.Zero)
            {
                ImageRepAPI.Release(ref m_Handle);
            }
            m_Handle = IntPtr.Zero;
        }

        public SkpColorOrder GetColorOrder()
        {
            // The native call takes no handle, so the color order does not come from this image's
            // data.
            SkpColorOrder color_order = ImageRepAPI.GetColorOrder();
            return color_order;
        }

        /// <summary>
        /// The int arguments are cast to uint, so negative values wrap to large unsigned numbers.
        /// </summary>
        public void SetData(int width, int height, int bits_per_pixel, int row_padding, Byte[] data)
        {
            ImageRepAPI.SetData(Handle, (uint)width, (uint)height, (uint)bits_per_pixel, (uint)row_padding, data);
        }
        /// <summary>
        /// The path is converted to UTF-8 bytes before the native load.
        /// </summary>
        public void LoadFile(string fileName)
        {
            ImageRepAPI.LoadFile(this.Handle, UTF8Marshaler.ToBytes(fileName));
        }

        public void SaveToFile(string fileName)
        {
            ImageRepAPI.SaveToFile(Handle, UTF8Marshaler.ToBytes(fileName));
        }

        /// <summary>
        /// Both outputs are -1 when the native call fails.
        /// </summary>
        public void GetPixelDimensions(out int width, out int height)
        {
            uint w, h;
            if (ImageRepAPI.GetPixelDimensions(Handle, out w, out h) == SkpResult.ERROR_NONE)
            {
                width = (int)w;
                height = (int)h;
            }
            else {
                width = -1;
                height = -1;
            }
        }
        public int RowPadding
        {
            get
            {
                uint p = 0;
                ImageRepAPI.GetRowPadding(Handle, out p);
                return (int)p;
            }
        }

        public void Resize(int width, int height)
        {
            ImageRepAPI.Resize(Handle, (uint)width, (uint)height);
        }

        public void ConvertTo32BitsPerPixel()
        {
            ImageRepAPI.ConvertTo32BitsPerPixel(Handle);
        }

        public void GetDataSize(out int data_size, out int bits_per_pixel)
        {
            uint dataSize, bitsPerPixel;

            if (ImageRepAPI.GetDataSize(Handle, out dataSize, out bitsPerPixel) == SkpResult.ERROR_NONE)
            {
                data_size = (int)dataSize;
                bits_per_pixel = (int)bitsPerPixel;
            }
            else {
                data_size = -1;
                bits_per_pixel = -1;
            }
        }

        /// <summary>
        /// Produces rows bottom-up, four bytes per pixel in R, G, B, A order; data is null when the
        /// width and height are not both positive or when the native fetch fails.
        /// </summary>
        public void GetData(out Byte[] data)
        {
            int dataSize = -1;
            int bitsPerPixel = -1;
            GetDataSize(out dataSize, out bitsPerPixel);

            // Integer division: 24 bits gives 3 bytes, 32 bits gives 4 and 8 bits gives 1.
            int bytesPerPixel = bitsPerPixel / 8;

            int width = 0;
            int height = 0;
            GetPixelDimensions(out width, out height);

            int row_padding = RowPadding;

            // A failed dimension query gives -1, which fails this test and leads to a null result.
            if (width > 0 && height > 0)
            {

                // The native buffer is sized by the length GetDataSize reports, not by width times
                // height.
                Byte[] skpdata = new Byte[dataSize];
                SkpResult result = ImageRepAPI.GetData(Handle, (uint)dataSize, skpdata);

                if (result != SkpResult.ERROR_NONE)
                {
                    data = null;
                }
                else {

                    SkpColorOrder color_order = GetColorOrder();
                    Int16 ri = color_order.red_index;
                    Int16 gi = color_order.green_index;
                    Int16 bi = color_order.blue_index;
                    Int16 ai = color_order.alpha_index;

                    // The output always uses 4 bytes per pixel whatever the source depth; for
                    // example, 2x3 pixels give 24 bytes.
                    data = new Byte[(width * height) * 4];

                    // Running total of the padding bytes in the source rows already read; after
                    // row y it equals (y+1)*row_padding.
                    int offsetIndex = 0;

                    for (int y = 0; y < height; y++)
                    {
                        for (int x = 0; x < width; x++)
                        {
                            // Source row y is written to output row height-1-y: with width 2 and
                            // height 3, pixel (x=1, y=0) lands at ((2*2)+1)*4 = 20, in the last
                            // output row.
                            int dataIndex = ((((height - 1 - y) * width) + x) * 4);
                            // Source offset: with 24 bits per pixel, width 2 and row_padding 2,
                            // pixel (x=0, y=1) is read from (2*3)+2 = 8, skipping the two padding
                            // bytes after row 0.
                            int pixelIndex = (((y * width) + x) * bytesPerPixel) + offsetIndex;

                            switch (bitsPerPixel)
                            {
                                // A single gray byte is copied into red, green and blue, with
                                // alpha set to 255.
                                case 8:
                                    {
                                        data[dataIndex] = data[dataIndex + 1] = data[dataIndex + 2] = skpdata[pixelIndex];
                                        data[dataIndex + 3] = 255;
                                    }
                                    break;
                                case 16:
                                    break;
                                case 24:
                                    {
                                        // ri, gi and bi are byte offsets inside the source pixel,
                                        // so each channel is taken from its native position and
                                        // written to a fixed R, G, B slot.
                                        data[dataIndex] = skpdata[pixelIndex + ri];
                                        data[dataIndex + 1] = skpdata[pixelIndex + gi];
                                        data[dataIndex + 2] = skpdata[pixelIndex + bi];
                                        data[dataIndex + 3] = 255;
                                    }
                                    break;
                                case 32:
                                    {
                                        // Only the 32-bit case takes alpha from the source; the
                                        // 8-bit and 24-bit cases set it to 255.
                                        data[dataIndex] = skpdata[pixelIndex + ri];
                                        data[dataIndex + 1] = skpdata[pixelIndex + gi];
                                        data[dataIndex + 2] = skpdata[pixelIndex + bi];
                                        data[dataIndex + 3] = skpdata[pixelIndex + ai];
                                    }
                                    break;
                            }
                        }
                        // Padding is added once per completed row, after all of that row's pixels
                        // have been read.
                        offsetIndex += row_padding;
                    }
                }
            }
            else {
                data = null;
            }
        }
    }
}
