using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using AlleVex.Core.Models;

namespace AlleVex.Core.Services;

public sealed class SupportBundleService
{
}
