/*
 * Buffers drawing in an off-screen bitmap created to match a destination Graphics, then copies the
 * finished bitmap onto that destination at a stored position. Callers draw through the Graphics
 * property, and FinalizePaint does the copy; Dispose also calls it before releasing the bitmap and
 * its Graphics. A static property separately reports the desktop DPI as a scale relative to 96.
 */
using System;

using Microsoft.Win32;

namespace Dravonor.Synapse.Drawing
{
    /// <summary>
    /// 描画デバイスクラス
    /// </summary>
    /// <remarks>
    /// GDIメモリデバイスへ描画実行後にデバイス変更するように仕様変更
    /// </remarks>
    public class GraphicsEx : IDisposable
    {
        private System.Drawing.Graphics destGraphics;
        private System.Drawing.Bitmap bitmap;
        private System.Drawing.Size size;
        private System.Drawing.Point position;

        /// <summary>
        /// デバイスプロパティ
        /// </summary>
        public System.Drawing.Graphics Graphics { get; private set; }

        /// <summary>
        /// コンストラクタ。メモリデバイスを作成する。
        /// </summary>
        /// <param name="graphics">元Graphics</param>
        /// <param name="size">元サイズ</param>
        public GraphicsEx( System.Drawing.Graphics graphics, System.Drawing.Size size )
        {
            this.destGraphics = graphics;
            this.size = size;
            this.position = new System.Drawing.Point( 0, 0 );
            this.bitmap = new System.Drawing.Bitmap( this.size.Width, this.size.Height, destGraphics );
            this.Graphics = System.Drawing.Graphics.FromImage( this.bitmap );
        }

        /// <summary>
        /// コンストラクタ。メモリデバイスを作成する。
        /// </summary>
        /// <param name="graphics">元Graphics</param>
        /// <param name="position">Bitmap貼り付け位置</param>
        /// <param name="size">Bitmapサイズ</param>
        public GraphicsEx( System.Drawing.Graphics graphics, System.Drawing.Point position, System.Drawing.Size size )
        {
            this.destGraphics = graphics;
            this.size = size;
            this.position = position;

            // With a null destination, or if bitmap creation throws, bitmap and Graphics stay
            // null, so FinalizePaint draws nothing and Dispose skips both disposals.
            if ( this.destGraphics != null )
            {
                try
                {
                    this.bitmap = new System.Drawing.Bitmap( this.size.Width, this.size.Height, destGraphics );
                    Graphics = System.Drawing.Graphics.FromImage( this.bitmap );
                }
                catch ( Exception )
                {
                }
            }
        }

        /// <summary>
        /// 描画を確定する。
        /// </summary>
        public void FinalizePaint()
        {
            if ( this.bitmap != null )
            {
                // The bitmap's top-left corner lands at position in the destination's coordinates,
                // so a position of (10, 20) offsets it 10 right and 20 down.
                this.destGraphics.DrawImage( this.bitmap, this.position );
            }
        }

        #region IDisposable メンバ

        /// <summary>
        /// リソース開放
        /// </summary>
        public void Dispose()
        {
            // Dispose paints before releasing, so calling FinalizePaint explicitly and then
            // Dispose copies the bitmap twice.
            this.FinalizePaint();
            this.bitmap?.Dispose();
            this.Graphics?.Dispose();
        }

        #endregion

        /// <summary>
        /// DPIスケール値。96DPIの場合、1.00 のように返却する。
        /// </summary>
        public static double DpiScaleFactor
        {
            get
            {
                // Zero marks the value as not yet read, and after the first read the result is
                // cached for the rest of the process.
                if ( _DpiScaleFactor == 0 )
                {
                    using ( RegistryKey subKey = Registry.CurrentUser.OpenSubKey( @"Control Panel\Desktop\WindowMetrics" ) )
                    {
                        // AppliedDPI defaults to 96 when the value is absent, which gives 1.0, and
                        // a stored 144 yields 144 / 96.0 = 1.5.
                        _DpiScaleFactor = Convert.ToInt32( subKey.GetValue( "AppliedDPI", 96 ) ) / 96.0;
                    }
                }

                return _DpiScaleFactor;
            }
        }

        private static double _DpiScaleFactor = 0;
    }
}
