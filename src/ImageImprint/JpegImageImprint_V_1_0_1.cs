/*
 * Declares a 1.0.1 imprint class that changes only the reported version string.
 */
namespace ImageImprint
{
    class JpegImageImprint_V_1_0_1 : JpegImageImprint_V_1_0_0
    {
        public static new string JpegHashVersion
        {
            get { return "1.0.1"; }
        }
    }
}
