/*
 * Turns an exception into a user-facing message. Three known COM HRESULTs map to fixed guidance,
 * and any other error keeps its own message; the HRESULT is appended in every case.
 */
namespace PdmFileInfo;

public static class PdmErrorMessages
{
    public static string Describe(Exception error)
    {
        // The unchecked casts let the 0x8... literals, which exceed int range, match as negative
        // values.
        var summary = error.HResult switch
        {
            unchecked((int)0x80040154) =>
                "The x64 PDM COM client is not registered. Use the company-approved PDM client installation.",
            unchecked((int)0x800402EE) or unchecked((int)0x800402F0) =>
                "PDM could not obtain the required client license. Use the company's normal PDM licensing configuration.",
            unchecked((int)0x800402F2) =>
                "The public PDM API is not supported by PDM Standard. Confirm PDM Professional availability with your PDM administrator.",
            _ => error.Message,
        };

        // X8 prints a negative int as its 32-bit two's-complement hex, so a mapped code shows as
        // 0x80040154 and not with a minus sign.
        return $"{summary} (0x{error.HResult:X8})";
    }
}
