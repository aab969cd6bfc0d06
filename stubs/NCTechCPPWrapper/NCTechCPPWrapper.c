/*
 * STAND-IN for GardaNia.ImageStitcher.NCTechCPPWrapper.dll, the C++ layer over the camera
 * maker's stitching engine, which can't be had here. It exports every entry point that
 * NCTechWrapper declares. The setters keep their values in the instance. StitchCapture takes,
 * as its capture, the camera's frame log (<name>_framepos.txt) and IMU log
 * (<name>_outputFormatIMU.txt) in the capture folder: it keeps the frames the options select,
 * writes one blank placeholder image per kept frame and the frame log of the kept frames (with
 * a jpeg_filename column) into the output directory, copies the IMU log there and reports
 * progress. No panorama is stitched.
 */
#include <dirent.h>
#include <errno.h>
#include <math.h>
#include <stdbool.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>

#define MAX_PATH_LENGTH 4096
#define MAX_LINE_LENGTH 8192
#define MAX_FACES 16
#define FRAME_LOG_COLUMNS 9

/* Message types and error codes as ImageStitching reads them. */
enum { MESSAGE_PROGRESS = 0, MESSAGE_ERROR = 1 };
enum { ERROR_MISSING_INPUT_DIRECTORY = 5, ERROR_MISSING_OUTPUT_DIRECTORY = 6, ERROR_INVALID_INPUT_DIRECTORY_CONTENTS = 9 };
/* Naming conventions as ImageStitching's FileNamingConvention numbers them. */
enum { NAMING_INDEX_ONLY = 0, NAMING_UTC_TIME = 2 };

typedef void (*ProgressReporter)(const char *message, int messageType, int errorCode);

typedef struct
{
    bool initialised;
    int createJpeg;
    int jpegQuality;
    int createPng;
    int applyMirrorball;
    int applyLogo;
    int numberParallelPanos;
    float distanceSpacing;
    int imageCountSpacing;
    int fastStitch;
    char outputDirectory[MAX_PATH_LENGTH];
    char intermediateDirectory[MAX_PATH_LENGTH];
    int framesToSkipAtStart;
    int maxFramesToProcess;
    int namingConvention;
    int autoLevelling;
    int createCubeface;
    int cubefaceFaces[MAX_FACES];
    int numberOfCubefaceFaces;
    int cubefaceDim;
    int cubefaceStrip;
    ProgressReporter progressReporter;
} NCTechClass;

static void Report(NCTechClass *instance, const char *message, int messageType, int errorCode)
{
    if (instance->progressReporter != NULL)
        instance->progressReporter(message, messageType, errorCode);
}

static void CopyString(char *destination, const char *source)
{
    snprintf(destination, MAX_PATH_LENGTH, "%s", source != NULL ? source : "");
}

void *CreateNCTechClass(void)
{
    NCTechClass *instance = calloc(1, sizeof(NCTechClass));
    if (instance == NULL)
        return NULL;
    instance->createJpeg = 1;
    instance->jpegQuality = 100;
    instance->numberParallelPanos = 1;
    instance->imageCountSpacing = 1;
    instance->namingConvention = NAMING_INDEX_ONLY;
    return instance;
}

void DisposeNCTechClass(NCTechClass *instance) { free(instance); }

bool InitialiseNCTechClass(NCTechClass *instance)
{
    instance->initialised = true;
    return true;
}

bool IsInitialised(NCTechClass *instance) { return instance->initialised; }

void SetCreateJpeg(NCTechClass *instance, int value) { instance->createJpeg = value; }
void SetJpegQuality(NCTechClass *instance, int value) { instance->jpegQuality = value; }
void SetCreatePng(NCTechClass *instance, int value) { instance->createPng = value; }
void SetApplyMirrorball(NCTechClass *instance, int value) { instance->applyMirrorball = value; }
void SetApplyLogo(NCTechClass *instance, int value) { instance->applyLogo = value; }
void SetNumberParallelPanos(NCTechClass *instance, int value) { instance->numberParallelPanos = value; }
void SetDistanceSpacing(NCTechClass *instance, float value) { instance->distanceSpacing = value; }
void SetImageCountSpacing(NCTechClass *instance, int value) { instance->imageCountSpacing = value; }
void SetFastStitch(NCTechClass *instance, int value) { instance->fastStitch = value; }
void SetOutputDirectory(NCTechClass *instance, const char *value) { CopyString(instance->outputDirectory, value); }
void SetIntermediateDirectory(NCTechClass *instance, const char *value) { CopyString(instance->intermediateDirectory, value); }
void SetFramesToSkipAtStart(NCTechClass *instance, int value) { instance->framesToSkipAtStart = value; }
void SetMaxFramesToProcess(NCTechClass *instance, int value) { instance->maxFramesToProcess = value; }
void SetNamingConvention(NCTechClass *instance, int value) { instance->namingConvention = value; }
void SetAutoLevelling(NCTechClass *instance, int value) { instance->autoLevelling = value; }
void SetCreateCubeface(NCTechClass *instance, int value) { instance->createCubeface = value; }
void SetCubefaceDim(NCTechClass *instance, int value) { instance->cubefaceDim = value; }
void SetCubefaceStrip(NCTechClass *instance, int value) { instance->cubefaceStrip = value; }
void SetProgressReporter(NCTechClass *instance, ProgressReporter value) { instance->progressReporter = value; }

void SetCubefaceFaces(NCTechClass *instance, const int *faces, int numberOfFaces)
{
    instance->numberOfCubefaceFaces = 0;
    for (int i = 0; i < numberOfFaces && i < MAX_FACES; i++)
        instance->cubefaceFaces[instance->numberOfCubefaceFaces++] = faces[i];
}

/* Finds the first file in folder whose name ends with suffix; its name goes into fileName. */
static bool FindFileEndingWith(const char *folder, const char *suffix, char *fileName)
{
    DIR *directory = opendir(folder);
    if (directory == NULL)
        return false;
    bool found = false;
    struct dirent *entry;
    size_t suffixLength = strlen(suffix);
    while (!found && (entry = readdir(directory)) != NULL)
    {
        size_t nameLength = strlen(entry->d_name);
        if (nameLength > suffixLength && strcmp(entry->d_name + nameLength - suffixLength, suffix) == 0)
        {
            CopyString(fileName, entry->d_name);
            found = true;
        }
    }
    closedir(directory);
    return found;
}

static bool CopyFile(const char *sourcePath, const char *destinationPath)
{
    FILE *source = fopen(sourcePath, "rb");
    if (source == NULL)
        return false;
    FILE *destination = fopen(destinationPath, "wb");
    if (destination == NULL)
    {
        fclose(source);
        return false;
    }
    char buffer[MAX_LINE_LENGTH];
    size_t count;
    while ((count = fread(buffer, 1, sizeof(buffer), source)) > 0)
        fwrite(buffer, 1, count, destination);
    fclose(source);
    return fclose(destination) == 0;
}

static bool WriteEmptyFile(const char *path)
{
    FILE *file = fopen(path, "wb");
    return file != NULL && fclose(file) == 0;
}

/* Whether the n-th data line (from 0) of the frame log is kept by the options. */
static bool IsFrameKept(NCTechClass *instance, int frameNumber)
{
    int spacing = instance->imageCountSpacing > 0 ? instance->imageCountSpacing : 1;
    return frameNumber >= instance->framesToSkipAtStart && (frameNumber - instance->framesToSkipAtStart) % spacing == 0;
}

static bool IsDataLine(const char *line)
{
    return line[0] != '\0' && line[0] != '\r' && line[0] != '\n';
}

/* Splits a frame log line in place into at most FRAME_LOG_COLUMNS fields; returns the count. */
static int SplitFrameLogLine(char *line, char **fields)
{
    line[strcspn(line, "\r\n")] = '\0';
    int count = 0;
    char *next = line;
    while (next != NULL && count < FRAME_LOG_COLUMNS)
    {
        fields[count++] = next;
        next = strchr(next, ',');
        if (next != NULL)
            *next++ = '\0';
    }
    return count;
}

/* The image's name, without extension, by the naming convention. */
static void ImageBaseName(NCTechClass *instance, char **fields, char *baseName)
{
    if (instance->namingConvention == NAMING_UTC_TIME)
    {
        long long milliseconds = llround(atof(fields[0]) * 1000);
        time_t seconds = (time_t)(milliseconds / 1000);
        struct tm utc;
        gmtime_r(&seconds, &utc);
        char timeText[64];
        strftime(timeText, sizeof(timeText), "%Y%m%d-%H%M%S", &utc);
        snprintf(baseName, MAX_PATH_LENGTH, "%s-%03d", timeText, (int)(milliseconds % 1000));
    }
    else
    {
        snprintf(baseName, MAX_PATH_LENGTH, "%06d", atoi(fields[1]));
    }
}

bool StitchCapture(NCTechClass *instance, const char *captureFolder)
{
    char message[MAX_LINE_LENGTH];
    struct stat folderStatus;
    if (captureFolder == NULL || stat(captureFolder, &folderStatus) != 0 || !S_ISDIR(folderStatus.st_mode))
    {
        Report(instance, captureFolder != NULL ? captureFolder : "", MESSAGE_ERROR, ERROR_MISSING_INPUT_DIRECTORY);
        return false;
    }
    char frameLogName[MAX_PATH_LENGTH], imuLogName[MAX_PATH_LENGTH];
    bool haveFrameLog = FindFileEndingWith(captureFolder, "_framepos.txt", frameLogName);
    bool haveImuLog = FindFileEndingWith(captureFolder, "_outputFormatIMU.txt", imuLogName);
    if (!haveFrameLog || !haveImuLog)
    {
        snprintf(message, sizeof(message), "%s%s%s", haveFrameLog ? "" : "<name>_framepos.txt",
                 !haveFrameLog && !haveImuLog ? ", " : "", haveImuLog ? "" : "<name>_outputFormatIMU.txt");
        Report(instance, message, MESSAGE_ERROR, ERROR_INVALID_INPUT_DIRECTORY_CONTENTS);
        return false;
    }
    if (mkdir(instance->outputDirectory, 0755) != 0 && errno != EEXIST)
    {
        Report(instance, instance->outputDirectory, MESSAGE_ERROR, ERROR_MISSING_OUTPUT_DIRECTORY);
        return false;
    }

    char sourcePath[MAX_PATH_LENGTH * 2], destinationPath[MAX_PATH_LENGTH * 2];
    snprintf(sourcePath, sizeof(sourcePath), "%s/%s", captureFolder, imuLogName);
    snprintf(destinationPath, sizeof(destinationPath), "%s/%s", instance->outputDirectory, imuLogName);
    if (!CopyFile(sourcePath, destinationPath))
    {
        Report(instance, destinationPath, MESSAGE_ERROR, ERROR_MISSING_OUTPUT_DIRECTORY);
        return false;
    }

    snprintf(sourcePath, sizeof(sourcePath), "%s/%s", captureFolder, frameLogName);
    snprintf(destinationPath, sizeof(destinationPath), "%s/%s", instance->outputDirectory, frameLogName);
    FILE *frameLog = fopen(sourcePath, "r");
    if (frameLog == NULL)
    {
        Report(instance, sourcePath, MESSAGE_ERROR, ERROR_INVALID_INPUT_DIRECTORY_CONTENTS);
        return false;
    }
    char line[MAX_LINE_LENGTH];
    char *fields[FRAME_LOG_COLUMNS];
    int framesToWrite = 0;
    bool haveHeader = fgets(line, sizeof(line), frameLog) != NULL;
    for (int frameNumber = 0; fgets(line, sizeof(line), frameLog) != NULL;)
    {
        if (IsDataLine(line) && IsFrameKept(instance, frameNumber++))
            framesToWrite++;
    }
    if (instance->maxFramesToProcess > 0 && framesToWrite > instance->maxFramesToProcess)
        framesToWrite = instance->maxFramesToProcess;

    FILE *keptFrameLog = fopen(destinationPath, "w");
    if (!haveHeader || keptFrameLog == NULL)
    {
        fclose(frameLog);
        if (keptFrameLog != NULL)
            fclose(keptFrameLog);
        Report(instance, destinationPath, MESSAGE_ERROR, haveHeader ? ERROR_MISSING_OUTPUT_DIRECTORY : ERROR_INVALID_INPUT_DIRECTORY_CONTENTS);
        return false;
    }
    rewind(frameLog);
    fgets(line, sizeof(line), frameLog);
    int headerColumns = SplitFrameLogLine(line, fields);
    for (int i = 0; i < headerColumns; i++)
        fprintf(keptFrameLog, "%s%s", i > 0 ? "," : "", fields[i]);
    fprintf(keptFrameLog, ",jpeg_filename\n");

    bool success = true;
    int framesWritten = 0;
    for (int frameNumber = 0; success && framesWritten < framesToWrite && fgets(line, sizeof(line), frameLog) != NULL;)
    {
        if (!IsDataLine(line) || !IsFrameKept(instance, frameNumber++))
            continue;
        if (SplitFrameLogLine(line, fields) < FRAME_LOG_COLUMNS)
        {
            Report(instance, sourcePath, MESSAGE_ERROR, ERROR_INVALID_INPUT_DIRECTORY_CONTENTS);
            success = false;
            break;
        }
        char baseName[MAX_PATH_LENGTH], imagePath[MAX_PATH_LENGTH * 2 + 8], imageName[MAX_PATH_LENGTH + 8];
        ImageBaseName(instance, fields, baseName);
        snprintf(imageName, sizeof(imageName), "%s.%s", baseName, instance->createJpeg || !instance->createPng ? "jpg" : "png");
        if (instance->createJpeg)
        {
            snprintf(imagePath, sizeof(imagePath), "%s/%s.jpg", instance->outputDirectory, baseName);
            success = WriteEmptyFile(imagePath);
        }
        if (success && instance->createPng)
        {
            snprintf(imagePath, sizeof(imagePath), "%s/%s.png", instance->outputDirectory, baseName);
            success = WriteEmptyFile(imagePath);
        }
        if (!success)
        {
            Report(instance, imagePath, MESSAGE_ERROR, ERROR_MISSING_OUTPUT_DIRECTORY);
            break;
        }
        for (int i = 0; i < FRAME_LOG_COLUMNS; i++)
            fprintf(keptFrameLog, "%s,", fields[i]);
        fprintf(keptFrameLog, "%s\n", imageName);
        framesWritten++;
        snprintf(message, sizeof(message), "image %d of %d", framesWritten, framesToWrite);
        Report(instance, message, MESSAGE_PROGRESS, 0);
    }
    fclose(frameLog);
    return fclose(keptFrameLog) == 0 && success;
}
