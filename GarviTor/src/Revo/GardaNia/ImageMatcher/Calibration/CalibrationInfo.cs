/*
 * Holds a camera's lever-arm position and roll, pitch and heading corrections as six nullable
 * values, and saves them as XML files in a folder under the common application data directory.
 * Named calibrations are stored as "<name>.xml" beside a "Factory Default.xml" file. A text file
 * records the name of the calibration stored most recently. GetCurrentCalibrationInfo tries that
 * remembered name first, then the factory default, and finally returns an all-null instance,
 * reporting through LoadStatus values how far each attempt got.
 */
using GarviTor.Revo.GardaNia;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace GarviTor.Revo.GardaNia.ImageMatcher.Calibration;

public class CalibrationInfo
{
    /// <summary>
    /// Defines position of camera with respect to IMU.
    /// </summary>
    public double? LeverArmX { get; set; }
    public double? LeverArmY { get; set; }
    public double? LeverArmZ { get; set; }

    /// <summary>
    /// applied to camera poses from jpg file, so that camera pose is with respect to imu frame
    /// </summary>
    public double? RollOffset { get; set; }
    public double? PitchOffset { get; set; }
    public double? HeadingOffset { get; set; }

    /// <summary>
    /// Leaves every value null. XmlSerializer needs this public parameterless constructor to create
    /// instances when reading.
    /// </summary>
    public CalibrationInfo( )
    {
    }

    /// <summary>
    /// Sets every value to 0.0, so IsFullyDefined is true, unlike an instance from the
    /// parameterless constructor.
    /// </summary>
    public static CalibrationInfo CreateZeroCalibration( )
    {
        return new CalibrationInfo ( ) 
        {
            LeverArmX =  0.0,
            LeverArmY =  0.0,
            LeverArmZ =  0.0,
            RollOffset =  0.0,
            PitchOffset =  0.0,
            HeadingOffset = 0.0
        };
    }

    /// <summary>
    /// GetCurrentCalibrationInfo reports one of these for each file it tries. DoesntExist means the
    /// file is missing. DidntLoad means the file exists but reading it failed. FullyLoaded and
    /// PartlyLoaded follow IsFullyDefined. NotDefined means there was no remembered name, and
    /// DidntNeed means the default was never tried.
    /// </summary>
    public enum LoadStatus
    {
        NotDefined,
        DidntNeed,
        DoesntExist ,
        DidntLoad,
        FullyLoaded,
        PartlyLoaded,
    }


    /// <summary>
    /// Evaluated once when the type initializes, as CommonApplicationData/GarviTor/&lt;group
    /// title&gt;/&lt;tool title&gt;/Calibrations. The tool title comes from a new
    /// ImageMatchingToolInfo.
    /// </summary>
    private static readonly string s_CalibrationInfoFolderPath = Path.Combine(
        System.Environment.GetFolderPath( System.Environment.SpecialFolder.CommonApplicationData ),
        "GarviTor", GardaNiaInfo.ApplicationGroupTitle, new ImageMatchingToolInfo().ApplicationTitle, "Calibrations" );

    private static readonly string s_FactoryDefaultName = "Factory Default";
    private static readonly string s_FileExtension = ".xml";

    private static readonly string s_DefaultCalibrationInfoFilePath = Path.Combine( s_CalibrationInfoFolderPath, s_FactoryDefaultName + s_FileExtension );
    /// <summary>
    /// Plain text file whose first line is the remembered calibration name, without the .xml
    /// extension.
    /// </summary>
    private static readonly string s_LastCalibrationNameFilePath = Path.Combine( s_CalibrationInfoFolderPath, "Current Calibration.txt" );

    public static CalibrationInfo GetDefaultCalibrationInfo( )
    {
        return GetCalibrationInfo( s_DefaultCalibrationInfoFilePath );
    }

    /// <summary>
    /// currentCalibrationName becomes the remembered name only when that file loads; otherwise it
    /// stays the factory default name. defaultStatus stays DidntNeed when the remembered
    /// calibration is returned.
    /// </summary>
    public static CalibrationInfo GetCurrentCalibrationInfo( out LoadStatus lastLoadedStatus, out LoadStatus defaultStatus, out string currentCalibrationName )
    {
        currentCalibrationName = s_FactoryDefaultName;
        lastLoadedStatus = LoadStatus.NotDefined;
        defaultStatus = LoadStatus.DidntNeed;
        if( File.Exists( s_LastCalibrationNameFilePath ) )
        {
            // Each status is set to the failure of the next step before that step runs and is
            // raised when the step succeeds. An exception therefore leaves the status at the
            // furthest step reached.
            lastLoadedStatus = LoadStatus.DoesntExist;
            // Only IOException and InvalidOperationException are handled here; any other exception
            // from reading leaves this method.
            try
            {
                using( var reader = new StreamReader( s_LastCalibrationNameFilePath ) )
                {
                    var name = reader.ReadLine( );
                    var calFilePath = GetCalibrationFilePath( name );
                    if( File.Exists( calFilePath ) )
                    {
                        lastLoadedStatus = LoadStatus.DidntLoad;
                        var info = ReadCalibration( calFilePath );
                        if( info != null )
                        {
                            if( info.IsFullyDefined )
                            {
                                lastLoadedStatus = LoadStatus.FullyLoaded;
                            }
                            else
                            {
                                lastLoadedStatus = LoadStatus.PartlyLoaded;
                            }
                            currentCalibrationName = name;
                            return info;
                        }
                    }
                    else
                    {
                        File.Delete( s_LastCalibrationNameFilePath );
                    }
                }
            }
            catch( IOException )
            {
                // An unreadable name file is removed. An exception thrown by this delete is not
                // caught and propagates to the caller.
                File.Delete( s_LastCalibrationNameFilePath );
            }
            catch( System.InvalidOperationException )
            {
                // Malformed XML: falls through to the default with lastLoadedStatus left at DidntLoad.
            }
        }
        // Reached when there is no remembered name or its calibration did not load.
        defaultStatus = LoadStatus.DoesntExist;
        if( File.Exists( s_DefaultCalibrationInfoFilePath ) )
        {
            try
            {
                defaultStatus = LoadStatus.DidntLoad;
                var info = ReadCalibration( s_DefaultCalibrationInfoFilePath );
                if( info != null )
                {
                    if( info.IsFullyDefined )
                    {
                        defaultStatus = LoadStatus.FullyLoaded;
                    }
                    else
                    {
                        defaultStatus = LoadStatus.PartlyLoaded;
                    }
                    return info;
                }
            }
            catch
            {
            }
        }
        // Fallback when neither file loads, so IsUndefined is true.
        return new CalibrationInfo();   // all null
    }

    /// <summary>
    /// Replaces the factory default with a copy of filePath in three steps: delete the old file,
    /// ensure the folder exists, then copy. Each step turns exceptions into a message and returns
    /// false. If the copy fails after the delete, no default file remains. errorMessage is empty
    /// only when true is returned.
    /// </summary>
    public static bool CopyFactoryFile( string filePath, out string errorMessage )
    {
        errorMessage = "";

        if( !File.Exists( filePath ) )
        {
            errorMessage = $"selected file not found";
            return false;
        }

        // The old file is deleted first because File.Copy without the overwrite flag throws when
        // the target already exists.
        if( File.Exists( s_DefaultCalibrationInfoFilePath ) )
        {
            try
            {
                File.Delete( s_DefaultCalibrationInfoFilePath );
            }
            catch (IOException)
            {
                errorMessage = $"could not delete existing file as it is in use";
                return false;
            }
            catch (System.UnauthorizedAccessException)
            {
                errorMessage = $"don't have the required permissions to delete existing file";
                return false;
            }
            catch (System.Exception)
            {
                errorMessage = $"could not delete existing file";
                return false;
            }
        }

        try
        {
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory( s_CalibrationInfoFolderPath );
        }
        catch (System.UnauthorizedAccessException)
        {
            errorMessage = $"don't have the required permissions to create local folder";
            return false;
        }
        catch (System.IO.PathTooLongException)
        {
            errorMessage = $"path name for local folder is too long";
            return false;
        }
        catch (System.IO.DirectoryNotFoundException)
        {
            errorMessage = $"local folder name not valid on this machine";
            return false;
        }
        catch (System.Exception)
        {
            errorMessage = $"could not create local folder";
            return false;
        }

        try
        {
            File.Copy( filePath, s_DefaultCalibrationInfoFilePath );
        }
        catch (System.UnauthorizedAccessException)
        {
            errorMessage = $"don't have the required permissions to write to local folder";
            return false;
        }
        catch (System.IO.PathTooLongException)
        {
            errorMessage = $"path name is too long when attempting to copy";
            return false;
        }
        catch (System.IO.DirectoryNotFoundException)
        {
            errorMessage = $"folder not found - check USB stick";
            return false;
        }
        catch (System.Exception)
        {
            errorMessage = $"could not copy file";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns an all-null instance when the file is missing or when reading throws anything.
    /// </summary>
    private static CalibrationInfo GetCalibrationInfo( string filePath )
    {
        CalibrationInfo info = new CalibrationInfo();
        if( File.Exists( filePath ) )
        {
            try
            {
                info = ReadCalibration( filePath );
            }
            catch
            {
            }
        }
        return info;
    }

    private static string GetCalibrationFilePath( string calibrationName )
    {
        // The name is used unchanged as the file name, so "Lab" maps to <folder>/Lab.xml.
        return Path.Combine( s_CalibrationInfoFolderPath, calibrationName + s_FileExtension );
    }

    public static CalibrationInfo GetNamedCalibration( string calibrationName )
    {
        return GetCalibrationInfo( GetCalibrationFilePath( calibrationName ) );
    }

    /// <summary>
    /// True only when all six values are null. A partly set instance is neither undefined nor fully
    /// defined.
    /// </summary>
    public bool IsUndefined
    {
        get
        {
            return LeverArmX == null && LeverArmY == null && LeverArmZ == null && RollOffset == null && PitchOffset == null && HeadingOffset == null;
        }
    }

    public bool IsFullyDefined
    {
        get
        {
            return LeverArmX != null && LeverArmY != null && LeverArmZ != null && RollOffset != null && PitchOffset != null && HeadingOffset != null;
        }
    }

    /// <summary>
    /// Lists the names of all .xml files in the folder, newest write first, and includes the
    /// factory default. Returns null rather than an empty list when the folder is missing or has no
    /// matching files.
    /// </summary>
    public static List<string> AvailableCalibrations
    {
        get
        {
            if (Directory.Exists( s_CalibrationInfoFolderPath ))
            {
                var files = Directory.GetFiles( s_CalibrationInfoFolderPath, "*" + s_FileExtension );
                if( files != null && files.Count( ) > 0 )
                {
                    return files.OrderByDescending( x => new FileInfo( x ).LastWriteTime ).Select( x => Path.GetFileNameWithoutExtension( x ) ).ToList( );
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Copies the six values; ReadCalibration uses this to wrap the deserialized object.
    /// </summary>
    public CalibrationInfo( CalibrationInfo other )
    {
        LeverArmX = other.LeverArmX;
        LeverArmY = other.LeverArmY;
        LeverArmZ = other.LeverArmZ;
        RollOffset = other.RollOffset;
        PitchOffset = other.PitchOffset;
        HeadingOffset = other.HeadingOffset;
    }

    /// <summary>
    /// Compares nullable values: two nulls are equal, but null and 0.0 are not, so an unset value
    /// differs from a zero one.
    /// </summary>
    public bool Equals( CalibrationInfo other )
    {
        if (other is null)
            return false;

        // Optimization for a common success case.
        if (ReferenceEquals(this , other))
            return true;

        return LeverArmX == other.LeverArmX && LeverArmY == other.LeverArmY && LeverArmZ == other.LeverArmZ && RollOffset == other.RollOffset && PitchOffset == other.PitchOffset && HeadingOffset == other.HeadingOffset;
    }

    public override bool Equals( object obj )
    {
        return Equals( obj as CalibrationInfo );
    }

    /// <summary>
    /// A null Nullable hashes to 0, the same as 0.0. Unset and zero values therefore hash alike
    /// even though Equals treats them as different, which is allowed. Multiplication overflow wraps
    /// unless checked arithmetic is enabled.
    /// </summary>
    public override int GetHashCode( )
    {
        // Calculate the hash code based on the properties that are compared for equality.
        int hash = 17;
        hash = hash * 23 + LeverArmX.GetHashCode( );
        hash = hash * 23 + LeverArmY.GetHashCode( );
        hash = hash * 23 + LeverArmZ.GetHashCode( );
        hash = hash * 23 + RollOffset.GetHashCode( );
        hash = hash * 23 + PitchOffset.GetHashCode( );
        hash = hash * 23 + HeadingOffset.GetHashCode( );
        return hash;
    }

    /// <summary>
    /// Writes the calibration file before remembering its name. If the write throws, the earlier
    /// remembered name stays in place. The write also creates the folder the name file needs.
    /// </summary>
    public void StoreNondefaultCalibration( string calibrationName )
    {
        var filePath = GetCalibrationFilePath( calibrationName );
        StoreCalibration( filePath );
        StoreLastCalibrationName( calibrationName );
    }

    public static void StoreLastCalibrationName( string calibrationName )
    {
        // Passing false overwrites any earlier name. This does not create the folder itself.
        using( var writer = new StreamWriter( s_LastCalibrationNameFilePath , false ) )
        {
            writer.WriteLine( calibrationName );
        }
    }

    public static bool FileExists( string calibrationName )
    {
        return File.Exists( GetCalibrationFilePath( calibrationName ) );
    }

    public void StoreDefaultCalibration( )
    {
        StoreCalibration( s_DefaultCalibrationInfoFilePath );
    }

    /// <summary>
    /// Creates the target folder, then overwrites any existing file. Get-only properties such as
    /// IsUndefined and IsFullyDefined are not serialized. The writer is closed in finally even if
    /// serialization throws.
    /// </summary>
    public void StoreCalibration( string filePath )
    {
        TextWriter writer = null;
        try
        {
            var folder = Path.GetDirectoryName( filePath );
            System.IO.Directory.CreateDirectory( folder );

            var serializer = new XmlSerializer( typeof( CalibrationInfo ) );
            writer = new StreamWriter( filePath , false );

            serializer.Serialize( writer , this );
        }
        finally
        {
            if( null != writer )
                writer.Close( );
        }
    }

    /// <summary>
    /// Never returns null on failure; it throws instead. A missing file gives
    /// FileNotFoundException, and malformed XML gives InvalidOperationException, which is why the
    /// callers above catch exceptions. Elements absent from the XML stay null.
    /// </summary>
    public static CalibrationInfo ReadCalibration( string filePath )
    {
        CalibrationInfo info = null;
        TextReader reader = null;
        try
        {
            var serializer = new XmlSerializer( typeof( CalibrationInfo ) );
            reader = new StreamReader( filePath );

            var deserialized = serializer.Deserialize( reader );
            info = new CalibrationInfo( (CalibrationInfo) deserialized );
        }
        finally
        {
            if( null != reader )
                reader.Close( );
        }
        return info;
    }

    /// <summary>
    /// Exact, case-sensitive comparison with "Factory Default".
    /// </summary>
    public static bool IsDefaultName( string calibrationName )
    {
        return calibrationName == s_FactoryDefaultName;
    }
}
