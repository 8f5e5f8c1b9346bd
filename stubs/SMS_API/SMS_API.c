/*
 * Stand-in for the sensor's library SMS_API.dll. It answers as one simulated intra-oral X-ray
 * sensor of 1000 x 1506 pixels, so that the demo application starts and runs its jobs without a
 * sensor. It exports every function that the application's SMS_API class declares.
 *
 * Build: x86_64-w64-mingw32-gcc -shared -O2 -o SMS_API.dll SMS_API.c
 */
#define _WIN32_WINNT 0x0600
#include <windows.h>
#include <stdint.h>
#include <string.h>

#define EXPORT __declspec(dllexport)

#define SIZE_HORIZONTAL 1000
#define SIZE_VERTICAL 1506
/* Header of 14 bytes, the pixel words, then 2 bytes of padding. */
#define PIXEL_OFFSET 14
#define IMAGE_LENGTH (SIZE_HORIZONTAL * SIZE_VERTICAL * 2 + 16)
#define PIXEL_MAX 16383
#define DARK_LEVEL 1000
/* Signal of an unshaded pixel per millisecond of integration. */
#define SIGNAL_PER_MSEC 40.0
/* The simulated X-ray pulse lasts this long; integration ends with it. */
#define XRAY_PULSE_MSEC 200.0
/* The integration time in the header is counted at 30 MHz. */
#define CLOCK_PER_MSEC 30000.0
/* Seconds per trigger photodiode sample. */
#define TRIG_PD_PERIOD 0.000478

#define RESULT_OK 0
#define RESULT_INVALID_HANDLE 1
#define RESULT_INVALID_PARAMETER 2
#define RESULT_ABORTED 4
#define RESULT_TIMEOUT 5

#define VID_HANDLE ((HANDLE)(INT_PTR)0x101)
#define DEVICE_HANDLE ((HANDLE)(INT_PTR)0x102)
#define PIPE_HANDLE ((HANDLE)(INT_PTR)0x103)

typedef struct
{
    uint16_t Xray_Incident_Threshold;
    uint16_t Xray_Integration_End_Threshold;
    double Integration_Time;
} UnitIntegrationParameter;

typedef struct
{
    uint8_t Mode;
    UnitIntegrationParameter IntegParam;
} UnitXrayImage;

typedef struct
{
    uint8_t Sensor_Type;
    uint16_t Lot_Serial_No;
    uint16_t Firmware_Version;
    UnitIntegrationParameter IntegParam;
} UnitSensorInformation;

static SRWLOCK lock = SRWLOCK_INIT;
static CONDITION_VARIABLE changed = CONDITION_VARIABLE_INIT;
static int device_open;
static int suspended;
static uint32_t suspend_time = 10;
static int capturing;
static int aborted;
/* Events of the latest capture: 1 when it starts sending, 2 when it ends. */
static int events_posted;
static int events_delivered;

/* Callers hold the lock. */
static int is_device(HANDLE handle)
{
    return handle == DEVICE_HANDLE && device_open;
}

static uint32_t device_result(HANDLE handle)
{
    uint32_t result;
    AcquireSRWLockShared(&lock);
    result = is_device(handle) ? RESULT_OK : RESULT_INVALID_HANDLE;
    ReleaseSRWLockShared(&lock);
    return result;
}

EXPORT HANDLE WINAPI USB_SetVid(uint16_t vid, const char *guid)
{
    return VID_HANDLE;
}

EXPORT HANDLE WINAPI USB_OpenDevice(uint16_t pid)
{
    HANDLE handle = INVALID_HANDLE_VALUE;
    AcquireSRWLockExclusive(&lock);
    if (!device_open)
    {
        device_open = 1;
        handle = DEVICE_HANDLE;
    }
    ReleaseSRWLockExclusive(&lock);
    return handle;
}

EXPORT HANDLE WINAPI USB_OpenPipe(HANDLE device)
{
    return device_result(device) == RESULT_OK ? PIPE_HANDLE : INVALID_HANDLE_VALUE;
}

EXPORT uint32_t WINAPI USB_CloseDevice(HANDLE device)
{
    uint32_t result = RESULT_INVALID_HANDLE;
    AcquireSRWLockExclusive(&lock);
    if (is_device(device))
    {
        device_open = 0;
        suspended = 0;
        result = RESULT_OK;
    }
    ReleaseSRWLockExclusive(&lock);
    return result;
}

EXPORT uint32_t WINAPI USB_GetSuspendTime(HANDLE device, uint32_t *time)
{
    uint32_t result = device_result(device);
    if (result == RESULT_OK)
    {
        *time = suspend_time;
    }
    return result;
}

EXPORT uint32_t WINAPI USB_SuspendDevice(HANDLE device, uint32_t time)
{
    uint32_t result;
    AcquireSRWLockExclusive(&lock);
    result = is_device(device) ? RESULT_OK : RESULT_INVALID_HANDLE;
    if (result == RESULT_OK)
    {
        suspend_time = time;
        suspended = 1;
    }
    ReleaseSRWLockExclusive(&lock);
    return result;
}

EXPORT uint32_t WINAPI USB_SetDefaultSystemSuspendTime(HANDLE device, uint32_t time)
{
    uint32_t result;
    AcquireSRWLockExclusive(&lock);
    result = is_device(device) ? RESULT_OK : RESULT_INVALID_HANDLE;
    if (result == RESULT_OK)
    {
        suspend_time = time;
    }
    ReleaseSRWLockExclusive(&lock);
    return result;
}

EXPORT uint32_t WINAPI USB_ResumeDevice(HANDLE device)
{
    uint32_t result;
    AcquireSRWLockExclusive(&lock);
    result = is_device(device) ? RESULT_OK : RESULT_INVALID_HANDLE;
    if (result == RESULT_OK)
    {
        suspended = 0;
    }
    ReleaseSRWLockExclusive(&lock);
    return result;
}

EXPORT uint32_t WINAPI FENRAREL_GetSensorInformation(HANDLE device, const UnitIntegrationParameter *integ_param,
                                                      UnitSensorInformation *information)
{
    uint32_t result = device_result(device);
    if (result == RESULT_OK)
    {
        /* A type below 0x80 is the 1000 x 1506 sensor. */
        information->Sensor_Type = 0x10;
        information->Lot_Serial_No = 0x1234;
        information->Firmware_Version = 0x0100;
        information->IntegParam = *integ_param;
    }
    return result;
}

/* An exposure through an open field, dimmer towards the edges, with two teeth that let a third
   of the X-ray through. offset is the dark level that the pixel keeps. */
static uint16_t pixel_value(int x, int y, double signal, int offset)
{
    double dx = (x - SIZE_HORIZONTAL / 2.0) / SIZE_HORIZONTAL;
    double dy = (y - SIZE_VERTICAL / 2.0) / SIZE_VERTICAL;
    double transmission = 1.0 - 0.8 * (dx * dx + dy * dy);
    double tooth_x = (dx < 0 ? dx + 0.25 : dx - 0.25) / 0.15;
    double tooth_y = dy / 0.35;
    double value;

    if (tooth_x * tooth_x + tooth_y * tooth_y < 1.0)
    {
        transmission /= 3.0;
    }
    value = offset + signal * transmission;
    return (uint16_t)(value > PIXEL_MAX ? PIXEL_MAX : value);
}

static void fill_image(uint8_t *buffer, uint8_t mode, double integration_msec, int offset)
{
    uint32_t counts = (uint32_t)(integration_msec * CLOCK_PER_MSEC);
    double signal = integration_msec * SIGNAL_PER_MSEC;
    uint8_t *pixel = buffer + PIXEL_OFFSET;
    int x, y;

    memset(buffer, 0, IMAGE_LENGTH);
    buffer[1] = (uint8_t)(mode << 4);
    memcpy(buffer + 6, &counts, sizeof(counts));
    for (y = 0; y < SIZE_VERTICAL; y++)
    {
        for (x = 0; x < SIZE_HORIZONTAL; x++)
        {
            uint16_t value = pixel_value(x, y, signal, offset);
            *pixel++ = (uint8_t)(value & 0xFF);
            *pixel++ = (uint8_t)(value >> 8);
        }
    }
}

/* Exposes for the integration time, ended early by the X-ray pulse or by FENRAREL_AbortBulkPipe,
   then sends the image. Whatever the outcome, the capture's events end with 2. */
static uint32_t capture(HANDLE device, uint8_t *buffer, uint64_t *length, const UnitXrayImage *image, int offset)
{
    uint32_t result = RESULT_OK;
    double integration_msec = image->IntegParam.Integration_Time;
    ULONGLONG end_tick;
    ULONGLONG now;

    if (integration_msec > XRAY_PULSE_MSEC)
    {
        integration_msec = XRAY_PULSE_MSEC;
    }
    if (integration_msec < 0)
    {
        integration_msec = 0;
    }

    AcquireSRWLockExclusive(&lock);
    events_posted = 0;
    events_delivered = 0;
    aborted = 0;
    *length = 0;
    if (!is_device(device))
    {
        result = RESULT_INVALID_HANDLE;
    }
    else if (image->Mode < 1 || image->Mode > 3)
    {
        result = RESULT_INVALID_PARAMETER;
    }
    else
    {
        capturing = 1;
        end_tick = GetTickCount64() + (ULONGLONG)integration_msec;
        while (!aborted && (now = GetTickCount64()) < end_tick)
        {
            SleepConditionVariableSRW(&changed, &lock, (DWORD)(end_tick - now), 0);
        }
        if (!aborted)
        {
            events_posted = 1;
            WakeAllConditionVariable(&changed);
            ReleaseSRWLockExclusive(&lock);
            fill_image(buffer, image->Mode, integration_msec, offset);
            AcquireSRWLockExclusive(&lock);
        }
        if (aborted)
        {
            result = RESULT_ABORTED;
        }
        else
        {
            *length = IMAGE_LENGTH;
        }
        capturing = 0;
    }
    events_posted = 2;
    WakeAllConditionVariable(&changed);
    ReleaseSRWLockExclusive(&lock);
    return result;
}

EXPORT uint32_t WINAPI FENRAREL_GetXrayImage(HANDLE device, uint8_t *buffer, uint64_t *length, const UnitXrayImage *image)
{
    return capture(device, buffer, length, image, DARK_LEVEL);
}

/* The same image less the dark level. */
EXPORT uint32_t WINAPI FENRAREL_GetXrayCorrectionImage(HANDLE device, uint8_t *buffer, uint64_t *length, const UnitXrayImage *image)
{
    return capture(device, buffer, length, image, 0);
}

EXPORT uint32_t WINAPI FENRAREL_ForceTrigAndGetDummy(HANDLE device, uint8_t *buffer, uint64_t *length, const UnitXrayImage *image)
{
    *length = 0;
    return device_result(device);
}

/* Gives the next event of the latest capture, in order, waiting up to timeout milliseconds. */
EXPORT uint32_t WINAPI FENRAREL_WaitEvent(HANDLE device, uint64_t *event_number, uint32_t timeout, HANDLE abort_event)
{
    uint32_t result = RESULT_OK;
    AcquireSRWLockExclusive(&lock);
    while (events_delivered >= events_posted)
    {
        if (!SleepConditionVariableSRW(&changed, &lock, timeout, 0))
        {
            result = RESULT_TIMEOUT;
            break;
        }
    }
    if (result == RESULT_OK)
    {
        *event_number = ++events_delivered;
    }
    ReleaseSRWLockExclusive(&lock);
    return result;
}

/* Ends a capture in progress at once. */
EXPORT uint32_t WINAPI FENRAREL_AbortBulkPipe(HANDLE device)
{
    uint32_t result;
    AcquireSRWLockExclusive(&lock);
    result = is_device(device) ? RESULT_OK : RESULT_INVALID_HANDLE;
    if (result == RESULT_OK && capturing)
    {
        aborted = 1;
        WakeAllConditionVariable(&changed);
    }
    ReleaseSRWLockExclusive(&lock);
    return result;
}

/* A sample taken time_sec into the acquisition: the dark level with a ripple, and during the
   X-ray pulse, from 20 % to 60 % of the acquisition, a level above the incident threshold. */
static uint16_t trig_pd_sample(uint32_t index, double time_sec, double acquisition_sec, const UnitIntegrationParameter *integ_param)
{
    double value = 20 + (index * 7) % 13;
    if (time_sec >= acquisition_sec * 0.2 && time_sec < acquisition_sec * 0.6)
    {
        value += integ_param->Xray_Incident_Threshold + 40;
    }
    return (uint16_t)(value > 1023 ? 1023 : value);
}

/* A negative time asks for the number of samples of that time, as two words, low word first;
   a positive one reads them. */
EXPORT uint32_t WINAPI FENRAREL_GetTrigPdData(HANDLE device, double time, uint16_t *buffer, uint64_t *length,
                                               const UnitIntegrationParameter *integ_param)
{
    uint32_t result = device_result(device);
    uint32_t count;
    uint32_t index;

    *length = 0;
    if (result != RESULT_OK)
    {
        return result;
    }
    if (time < 0)
    {
        count = (uint32_t)(-time / TRIG_PD_PERIOD);
        buffer[0] = (uint16_t)(count & 0xFFFF);
        buffer[1] = (uint16_t)(count >> 16);
        *length = 4;
        return RESULT_OK;
    }
    count = (uint32_t)(time / TRIG_PD_PERIOD);
    for (index = 0; index < count; index++)
    {
        buffer[index] = trig_pd_sample(index, (index + 1) * TRIG_PD_PERIOD, time, integ_param);
    }
    *length = (uint64_t)count * 2;
    return RESULT_OK;
}

EXPORT uint32_t WINAPI FENRAREL_StopTrigPdData(HANDLE device, uint8_t *buffer, uint64_t *length,
                                                const UnitIntegrationParameter *integ_param)
{
    *length = 0;
    return device_result(device);
}
