/*
 * Saves a bitmap as JPEG at a chosen quality. It finds the JPEG codec among the installed image
 * codecs, wraps the quality in a single encoder parameter and passes both to Bitmap.Save. Save
 * failures are written to the trace log instead of being thrown.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;

namespace Dravonor.Synapse.Drawing
{
    /// <summary>
    /// Bitmap拡張メソッド
    /// </summary>
    public static class BitmapExtensions
    {
        /// <summary>
        /// Bitmap拡張メソッド
        /// jpg形式で画像を保存する拡張メソッドです。
        /// </summary>
        /// <param name="image">picturebox画像</param>
        /// <param name="path">保存先パス</param>
        /// <param name="quality">保存画像のjpg圧縮率※指定しない場合はデフォルトで50になります。</param>
        public static void SaveJpg( this Bitmap image, string path, long quality = 50 )
        {
            // jpgで保存するのでDecoderからjpgのFormatを取得してImageCodecInfoのクラスから
            // jpgのImageCodecInfoを取得します
            ImageCodecInfo imgInfo = GetEncoder( ImageFormat.Jpeg );

            // エンコーダのパラメーターのクォリティの値に、保存したい画像のクォリティを指定します。
            Encoder imgEncoder = Encoder.Quality;

            // エンコーダのパラメーターのクラスのインスタンス作成し、パラメータ数を指定して初期化
            EncoderParameters emcoderPara = new EncoderParameters( 1 );

            // パラメーターに書き込みたい画像クォリティを指定して書込み
            EncoderParameter imgQuality = new EncoderParameter( imgEncoder, quality );

            // エンコーダーパラメーターのパラメーターにクォリティ情報を追加
            emcoderPara.Param[0] = imgQuality;

            // Any exception from the save is swallowed after tracing, so the caller gets no signal
            // that the file was not written.
            try
            {
                // 画像出力
                image.Save( path, imgInfo, emcoderPara );
            }
            catch ( Exception ex )
            {
                Trace.TraceError( "Exception in Dravonor.Synapse.Drawing.BitmapExtensions.SaveJpg()\r\n{0}", ex.ToString() );
            }
        }

        /// <summary>
        /// ImageCodecInfoの配列からFormatIDがImageFormatのGUIDと同じものを取得します
        /// </summary>
        /// <param name="format">ImageFormat</param>
        /// <returns>ImageCodecInfo</returns>
        static ImageCodecInfo GetEncoder( ImageFormat format )
        {
            // ImageCodecInfoの配列から、FormatIDがImageFormatのGUIDと同じImageCodecInfoを探す。
            foreach ( ImageCodecInfo codec in ImageCodecInfo.GetImageDecoders() )
            {
                // Codecs are matched by format GUID, so ImageFormat.Jpeg selects the codec whose
                // FormatID equals the JPEG format identifier.
                if ( codec.FormatID == format.Guid )
                {
                    return codec;
                }
            }

            // Null is returned when no listed codec has a matching FormatID, and SaveJpg passes it
            // to Save without checking.
            return null;
        }
    }
}
