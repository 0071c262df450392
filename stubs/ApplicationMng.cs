// Replaces the maker's application management library (GALREVAN.ApplicationMng): a small working stand-in.
using System;

namespace GALREVAN.ApplicationMng.Business.Models
{
    // Also the stored application row.
    public class ApplicationModel
    {
        public Guid Id { get; set; }
        public string Code { get; set; }
    }
}
