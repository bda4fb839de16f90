// Calls a few jobs of the Jalvara library and prints what they return.
using System;
using Jalvara;
using Jalvara.IO;

var dns = new Guid("6ba7b810-9dad-11d1-80b4-00c04fd430c8"); // RFC 4122 DNS namespace
Console.WriteLine($"ToGuid(www.example.com, DNS) = {Utils.ToGuid("www.example.com", dns)}");
Console.WriteLine($"NormalizePath(/a/./b/../c)  = {PathUtils.Unix.NormalizePath("/a/./b/../c")}");
Console.WriteLine($"Factorial(5)                = {MathEx.Factorial(5)}");
