/*
 * Marker attribute with no members and no behaviour of its own.
 */
namespace Meldevia365.BLL.WebApiMediaTypeFormatters
{
    using System;

    public class AllowUnsafeHtmlFilterAttribute : Attribute
    {
    }
}
