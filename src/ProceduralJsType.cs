/*
 * Value types: number, string and boolean, each with an array form.
 */
namespace JavaScriptCore;

internal enum ProceduralJsType
{
    Number,
    String,
    Boolean,
    NumberArray,
    StringArray,
    BooleanArray
}
