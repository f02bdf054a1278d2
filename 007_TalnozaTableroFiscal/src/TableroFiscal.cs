/*
 * Plain records form a coverage grid, where each row pairs an Rfc with per-month cells of status,
 * counts and flags.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Management;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using MailKit.Security;
using Microsoft.Web.WebView2.Core;

namespace Talnoza.TableroFiscal;

public sealed record CeldaCobertura(
    string Mes,
    string Estado,
    bool EnCurso,
    int Emitidos,
    int Recibidos,
    int Faltantes,
    int Cancelados,
    bool MetadataR,
    bool MetadataE,
    string Detalle);

/// <summary>
/// Meses is a List, so record equality compares list references, not contents.
/// </summary>
public sealed record FilaCobertura(string Rfc, List<CeldaCobertura> Meses);
