/*
 * Immutable records passed between the reader and its callers. An empty Error marks success, and
 * FileId, CheckedOutByUserId and IsCheckedOut stay null when no vault file was read.
 */
namespace PdmFileInfo;

public sealed record VaultView(string VaultName, string LocalPath);

public sealed record VaultResolution(
    string FilePath,
    string VaultName,
    string Result,
    string Error);

public sealed record FileCheckoutStatus(
    string FileName,
    string FilePath,
    string VaultName,
    int? FileId,
    string CheckoutStatus,
    string? CheckedOutBy,
    int? CheckedOutByUserId,
    bool? IsCheckedOut,
    string Error);
