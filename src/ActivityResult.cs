/*
 * Holds an activity result: request code, result code and returned intent.
 */
using Android.App;
using Android.Content;

namespace TelveVia.App.Droid
{
    public class ActivityResult
    {
        public int RequestCode { get; set; }
        public Result ResultCode { get; set; }
        public Intent Data { get; set; }
    }
}
