/*
 * Checks that a text file's first line contains one of the expected header strings, turning read
 * failures into user-facing error messages; the single-header overload wraps its argument in a
 * one-element array and delegates.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GarviTor.Utilities.FileHandling
{
    public static class TextFileUtilities
    {
        public static bool ContainsHeaderLine(string filePath, string headerLine, string fileIdentifyingText, out string errorMessage)
        {
            return ContainsHeaderLine(filePath, new[] { headerLine }, fileIdentifyingText, out errorMessage);
        }

        /// <summary>
        /// As above, where the first line may hold any of the accepted header lines.
        /// </summary>
        public static bool ContainsHeaderLine(string filePath, IEnumerable<string> headerLines, string fileIdentifyingText, out string errorMessage)
        {
            errorMessage = string.Empty;
            fileIdentifyingText = fileIdentifyingText.Trim();
            try
            {
                // A missing file is not reported: the check is skipped and true is returned, so
                // callers test existence first, as IsAValidTrajectoryFile does.
                if (File.Exists(filePath))
                {
                    // Only the first line is read, lazily, without loading the rest of the file.
                    string header = File.ReadLines(filePath).FirstOrDefault();
                    // Contains is a substring match, so a first line that holds the expected
                    // header plus extra text still passes.
                    if (!headerLines.Any(headerLine => header.Contains(headerLine)))
                    {
                        errorMessage = $"The {fileIdentifyingText} file header is not the correct format.";
                        return false;
                    }
                }
            }
            catch (PathTooLongException)
            {
                errorMessage = $"Error trying to read the {fileIdentifyingText} file - path name too long.";
                return false;
            }
            catch (IOException)
            {
                errorMessage = $"Error trying to read the {fileIdentifyingText} file - is it open in other software?";
                return false;
            }
            catch (System.UnauthorizedAccessException)
            {
                errorMessage = $"Error trying to read the {fileIdentifyingText} file - access denied.";
                return false;
            }
            catch (System.Security.SecurityException)
            {
                errorMessage = $"Error trying to read the {fileIdentifyingText} file - user does not have required permissions.";
                return false;
            }
            catch (System.Exception e)
            {
                errorMessage = $"Error trying to read the {fileIdentifyingText} file ({e.Message}).";
                return false;
            }
            return true;
        }
    }
}
