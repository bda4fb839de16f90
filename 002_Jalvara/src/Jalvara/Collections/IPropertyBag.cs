/*
 * Declares a bag whose values are read and written by an object key.
 */
namespace Jalvara.Collections;

public interface IPropertyBag
{
    object this[object key] { get; set; }
}
