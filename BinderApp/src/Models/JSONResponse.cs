/*
 * Shape of a JSON reply: an error string and an untyped data payload.
 */
namespace BinderApp.Models
{
    class JSONResponse
    {
        public string error { get; set; }
        public object data { get; set; }
    }
}
