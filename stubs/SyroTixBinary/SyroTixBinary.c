/*
 * Stand-in for SyroTixBinary, the native library that drives the SyroTix headset. No headset and no
 * Bluetooth exist here, so this is a plain simulated headset: every answer is computed from what the
 * program sent it. Layouts follow src/SyroTix/Core/Unmanaged.cs field for field. Every call but
 * Initialize and GetTimeMs comes from the worker's unmanaged thread; callbacks are made from inside
 * those calls.
 */
#include <math.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <time.h>

typedef struct { int32_t family, code; } NmEvent;

/* Event families and codes, as in Core/Event: statuses count up from INT32_MIN, errors from 1. */
enum { BLE = 0, BCI = 3 };
#define STATUS(n) ((int32_t)(INT32_MIN + (n)))
#define BLE_CONNECTED STATUS(0)
#define BLE_DISCONNECTED STATUS(1)
#define BLE_SCAN_DISABLED_BY_USER STATUS(11)
#define BLE_NO_BLUETOOTH 12
#define BCI_OK 0
#define BCI_CALIBRATION_STARTED STATUS(0)
#define BCI_CALIBRATION_STOPPED STATUS(3)
#define BCI_GOOD_CONTACT STATUS(4)
#define BCI_CALIBRATION_ABORTED 1

/* Devices/DeviceState.cs */
enum { IDLE = 1, DECODING = 2, CALIBRATING = 3 };

/* A Func<..., bool> callback returns a 4-byte bool. */
typedef struct {
    void (*LogMessage)(const char *);
    void (*LogWarning)(const char *);
    void (*LogError)(const char *);
    int32_t (*RegisterDevice)(uint32_t);
    int32_t (*UnregisterDevice)(uint32_t);
    int32_t (*RegisterTarget)(uint32_t);
    int32_t (*UnregisterTarget)(uint32_t);
    int32_t (*onScanFinished)(NmEvent);
    int32_t (*onStatusEvent)(NmEvent);
    int32_t (*onSensorEvent)(int32_t, NmEvent);
    int32_t (*OnDeviceStateUpdated)(uint32_t, uint32_t);
    int32_t (*OnCalibrationEnd)(uint32_t, float, float);
    double RefreshRate;
    double PatternFrequency;
    uint8_t fakeDevice;
    uint8_t useNetworkBackend;
    char serverUrl[256];
} InitializationParameters;

typedef struct { int32_t DeviceNameLength; NmEvent result; } InitializationResult;
typedef struct { uint32_t ID; uint8_t paired; char *Name; } SensorDescription;
typedef struct { char name[128]; } User;
typedef struct { uint32_t DeviceID, TargetID, TimeStamp; float Confidence; uint8_t Hit; } TrackingData;
typedef struct { uint32_t TargetID, PatternIndex; float State; } PatternsData;
typedef struct { uint32_t DeviceID, ElectrodeID, Quality; } ContactsData;
typedef struct { uint32_t DeviceID, Level; } BatteryData;
typedef struct { uint32_t TargetID; float State, X, Y, Width, Height; } StimData;
typedef void (*TargetRequestComplete)(int32_t requested, int32_t maximum, int32_t available);

#define NAME_LENGTH 32
#define MAX_SENSORS 16
#define ELECTRODES 8
#define LIBRARY_MAX_TARGETS 64
#define PATTERN_LENGTH 60
#define MAX_PAIRS 256
#define MAX_STIM 50
#define MAX_TRIALS 256
#define GOOD_CONTACT 100 /* contact quality runs from 0 to 100 */

enum Gaze { GAZE_CENTRE, GAZE_TARGET, GAZE_NONE };

typedef struct {
    uint32_t id;
    char name[NAME_LENGTH];
    char user[128];
    bool connecting, connected, calibrating, good_contact;
    uint32_t contact;
    double connected_at;
    enum Gaze gaze;
    uint32_t gaze_target;
} Sensor;

typedef struct { uint32_t device, target; float confidence; } Pair;
typedef struct { uint32_t target; double start, end; bool open, on_screen; } Trial;

static InitializationParameters p;
static Sensor sensors[MAX_SENSORS];
static int sensor_count;
static uint32_t next_sensor_id;
static bool discovery, list_changed;
static uint32_t targets[LIBRARY_MAX_TARGETS];
static int target_count;
static uint32_t next_target_id, max_targets;
static bool patterns_changed;
static Pair pairs[MAX_PAIRS];
static int pair_count;
static StimData stim[MAX_STIM];
static int stim_count;
static bool calibrating;
static Trial trials[MAX_TRIALS];
static int trial_count;
static uint32_t seen[LIBRARY_MAX_TARGETS]; /* targets on screen during the calibration */
static int seen_count;

static NmEvent event(int32_t family, int32_t code) { NmEvent e = {family, code}; return e; }

double GetTimeMs(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000.0 + t.tv_nsec / 1e6;
}

static Sensor *find_sensor(uint32_t id)
{
    for (int i = 0; i < sensor_count; i++)
        if (sensors[i].id == id) return &sensors[i];
    return NULL;
}

static Sensor *connected_sensor(uint32_t id)
{
    Sensor *s = find_sensor(id);
    return s && s->connected ? s : NULL;
}

static int find_target(uint32_t id)
{
    for (int i = 0; i < target_count; i++)
        if (targets[i] == id) return i;
    return -1;
}

static void add_sensor(void)
{
    if (sensor_count == MAX_SENSORS) return;
    Sensor *s = &sensors[sensor_count++];
    memset(s, 0, sizeof *s);
    s->id = next_sensor_id++;
    snprintf(s->name, NAME_LENGTH, "SyroTix-Sim-%u", s->id);
    list_changed = true;
}

/* Removes the tracked pairs of a device (target 0) or of a target (device 0). */
static void remove_pairs(uint32_t device, uint32_t target)
{
    int kept = 0;
    for (int i = 0; i < pair_count; i++)
        if (!((device && pairs[i].device == device) || (target && pairs[i].target == target)))
            pairs[kept++] = pairs[i];
    pair_count = kept;
}

static void unregister_sensor(Sensor *s)
{
    bool was_calibrating = s->calibrating;
    s->connected = s->connecting = s->calibrating = false;
    remove_pairs(s->id, 0);
    p.UnregisterDevice(s->id);
    p.onSensorEvent((int32_t)s->id, event(BLE, BLE_DISCONNECTED));
    if (was_calibrating) {
        p.onSensorEvent((int32_t)s->id, event(BCI, BCI_CALIBRATION_ABORTED));
        calibrating = false;
        for (int i = 0; i < sensor_count; i++) calibrating |= sensors[i].calibrating;
    }
}

InitializationResult Initialize(InitializationParameters parameters)
{
    InitializationResult result = {0, event(BLE, BLE_NO_BLUETOOTH)};
    p = parameters;
    sensor_count = target_count = pair_count = stim_count = trial_count = seen_count = 0;
    discovery = calibrating = patterns_changed = false;
    if (!p.fakeDevice) return result;

    next_sensor_id = next_target_id = 1;
    max_targets = LIBRARY_MAX_TARGETS;
    add_sensor();
    p.LogMessage("SyroTix: simulated headset ready");
    result.DeviceNameLength = NAME_LENGTH;
    result.result = event(BCI, BCI_OK);
    return result;
}

void Teardown(void)
{
    sensor_count = target_count = pair_count = stim_count = trial_count = seen_count = 0;
    discovery = calibrating = false;
}

void ToggleDiscovery(int32_t state)
{
    discovery = state != 0;
    list_changed = true;
    if (!discovery) p.onScanFinished(event(BLE, BLE_SCAN_DISABLED_BY_USER));
}

bool GetDiscoveryState(void) { return discovery; }

/* Lists the sensors while discovery is on; -1 while the list has not changed. */
int32_t GetAvailableSensors(SensorDescription *buffer, int32_t length)
{
    if (!list_changed) return -1;
    list_changed = false;
    int n = 0;
    for (int i = 0; discovery && i < sensor_count && n < length; i++, n++) {
        buffer[n].ID = sensors[i].id;
        buffer[n].paired = 1;
        snprintf(buffer[n].Name, NAME_LENGTH, "%s", sensors[i].name);
    }
    return n;
}

bool Connect(uint32_t id, User user)
{
    Sensor *s = find_sensor(id);
    if (!s || s->connected || s->connecting) return false;
    s->connecting = true;
    snprintf(s->user, sizeof s->user, "%s", user.name);
    return true;
}

void Disconnect(uint32_t id)
{
    Sensor *s = connected_sensor(id);
    if (s) unregister_sensor(s);
}

bool SetSceneConfiguration(uint32_t strategy, uint32_t maxNumberOfTargets, const char *description, int32_t length)
{
    max_targets = maxNumberOfTargets && maxNumberOfTargets < LIBRARY_MAX_TARGETS ? maxNumberOfTargets : LIBRARY_MAX_TARGETS;
    return true;
}

void RequestTargets(uint32_t additional, TargetRequestComplete onComplete, void (*onAvailable)(uint32_t))
{
    for (uint32_t i = 0; i < additional && (uint32_t)target_count < max_targets; i++) {
        uint32_t id = next_target_id++;
        targets[target_count++] = id;
        patterns_changed = true;
        p.RegisterTarget(id);
        if (onAvailable) onAvailable(id);
    }
    if (onComplete) onComplete((int32_t)additional, (int32_t)max_targets, (int32_t)max_targets - target_count);
}

void FreeTargets(const uint32_t *ids, uint32_t length, TargetRequestComplete onComplete)
{
    for (uint32_t i = 0; i < length; i++) {
        int index = find_target(ids[i]);
        if (index < 0) continue;
        targets[index] = targets[--target_count];
        remove_pairs(0, ids[i]);
        patterns_changed = true;
        p.UnregisterTarget(ids[i]);
    }
    if (onComplete) onComplete((int32_t)length, (int32_t)max_targets, (int32_t)max_targets - target_count);
}

/* The target the simulated wearer looks at: TestSet's, or the one drawn at the screen centre. */
static uint32_t looked_at(const Sensor *s)
{
    if (s->gaze != GAZE_CENTRE) return s->gaze == GAZE_TARGET ? s->gaze_target : 0;
    for (int i = 0; i < stim_count; i++)
        if (stim[i].Width > 0 && stim[i].Height > 0 && 2 * fabsf(stim[i].X - 0.5f) <= stim[i].Width &&
            2 * fabsf(stim[i].Y - 0.5f) <= stim[i].Height)
            return stim[i].TargetID;
    return 0;
}

bool Update(void)
{
    double now = GetTimeMs();
    for (int i = 0; i < sensor_count; i++) {
        Sensor *s = &sensors[i];
        if (s->connecting) {
            s->connecting = false;
            s->connected = true;
            s->contact = 0;
            s->good_contact = false;
            s->connected_at = now;
            s->gaze = GAZE_CENTRE;
            p.RegisterDevice(s->id);
            p.OnDeviceStateUpdated(s->id, IDLE);
            p.onSensorEvent((int32_t)s->id, event(BLE, BLE_CONNECTED));
            p.LogMessage("SyroTix: simulated headset connected");
        } else if (s->connected && !s->good_contact) {
            s->contact = s->contact + 10 < GOOD_CONTACT ? s->contact + 10 : GOOD_CONTACT;
            if (s->contact == GOOD_CONTACT) {
                s->good_contact = true;
                p.onSensorEvent((int32_t)s->id, event(BCI, BCI_GOOD_CONTACT));
            }
        }
    }
    /* The looked-at target's confidence rises with each update and the others fall. */
    for (int i = 0; i < pair_count; i++) {
        Sensor *s = connected_sensor(pairs[i].device);
        float c = pairs[i].confidence + (s && looked_at(s) == pairs[i].target ? 0.1f : -0.1f);
        pairs[i].confidence = c < 0 ? 0 : c > 1 ? 1 : c;
    }
    return true;
}

int32_t UpdateTracking(TrackingData *buffer, int32_t length)
{
    int n = 0;
    for (; n < pair_count && n < length; n++) {
        buffer[n].DeviceID = pairs[n].device;
        buffer[n].TargetID = pairs[n].target;
        buffer[n].TimeStamp = (uint32_t)GetTimeMs();
        buffer[n].Confidence = pairs[n].confidence;
        buffer[n].Hit = pairs[n].confidence > 0.75f;
    }
    return n;
}

/* Each target blinks a square wave of its own period and phase. */
static float pattern_state(uint32_t target, uint32_t index)
{
    return (float)(((index + target) / (2 + target % 5)) % 2);
}

int32_t UpdatePatterns(PatternsData *buffer, int32_t length)
{
    if (!patterns_changed) return 0;
    patterns_changed = false;
    int n = 0;
    for (int t = 0; t < target_count; t++)
        for (uint32_t i = 0; i < PATTERN_LENGTH && n < length; i++, n++) {
            buffer[n].TargetID = targets[t];
            buffer[n].PatternIndex = i;
            buffer[n].State = pattern_state(targets[t], i);
        }
    return n;
}

int32_t UpdateContacts(ContactsData *buffer, int32_t length)
{
    int n = 0;
    for (int i = 0; i < sensor_count; i++)
        for (uint32_t e = 0; sensors[i].connected && e < ELECTRODES && n < length; e++, n++) {
            buffer[n].DeviceID = sensors[i].id;
            buffer[n].ElectrodeID = e;
            buffer[n].Quality = sensors[i].contact;
        }
    return n;
}

/* A full battery drains one percent a minute of connection. */
int32_t UpdateBattery(BatteryData *buffer, int32_t length)
{
    int n = 0;
    double now = GetTimeMs();
    for (int i = 0; i < sensor_count && n < length; i++) {
        if (!sensors[i].connected) continue;
        double used = (now - sensors[i].connected_at) / 60000.0;
        buffer[n].DeviceID = sensors[i].id;
        buffer[n++].Level = used < 100 ? (uint32_t)(100 - used) : 0;
    }
    return n;
}

/* Keeps the latest on-screen rectangles; during calibration, notes which targets were shown. */
int32_t UpdateStim(uint32_t patternIndex, double timestamp_ms, const StimData *buffer, int32_t length)
{
    stim_count = length < MAX_STIM ? length : MAX_STIM;
    memcpy(stim, buffer, sizeof(StimData) * (size_t)stim_count);
    for (int i = 0; calibrating && i < stim_count; i++) {
        if (stim[i].Width <= 0 || stim[i].Height <= 0) continue;
        bool known = false;
        for (int j = 0; j < seen_count; j++) known |= seen[j] == stim[i].TargetID;
        if (!known && seen_count < LIBRARY_MAX_TARGETS) seen[seen_count++] = stim[i].TargetID;
        for (int j = 0; j < trial_count; j++)
            if (trials[j].open && trials[j].target == stim[i].TargetID) trials[j].on_screen = true;
    }
    return stim_count;
}

bool Track(uint32_t device, uint32_t target)
{
    if (!connected_sensor(device) || find_target(target) < 0) return false;
    for (int i = 0; i < pair_count; i++)
        if (pairs[i].device == device && pairs[i].target == target) {
            pairs[i].confidence = 0;
            return true;
        }
    if (pair_count == MAX_PAIRS) return false;
    pairs[pair_count++] = (Pair){device, target, 0};
    return true;
}

bool Untrack(uint32_t device, uint32_t target)
{
    int before = pair_count;
    for (int i = 0; i < pair_count; i++)
        if (pairs[i].device == device && pairs[i].target == target) pairs[i--] = pairs[--pair_count];
    return pair_count != before;
}

bool StartCalibration(void)
{
    bool any = false;
    for (int i = 0; i < sensor_count; i++) any |= sensors[i].connected;
    if (!any) {
        p.LogWarning("SyroTix: no device connected, calibration not started");
        return false;
    }
    calibrating = true;
    trial_count = seen_count = 0;
    for (int i = 0; i < sensor_count; i++) {
        if (!sensors[i].connected) continue;
        sensors[i].calibrating = true;
        p.OnDeviceStateUpdated(sensors[i].id, CALIBRATING);
        p.onSensorEvent((int32_t)sensors[i].id, event(BCI, BCI_CALIBRATION_STARTED));
    }
    return true;
}

/* While calibrating, each supervised period of a target is a trial. */
bool SetSupervised(uint32_t target, int32_t supervised, double timestamp_ms)
{
    if (find_target(target) < 0) return false;
    for (int i = 0; calibrating && i < trial_count; i++)
        if (trials[i].open && trials[i].target == target) {
            trials[i].open = false;
            trials[i].end = timestamp_ms;
        }
    if (calibrating && supervised && trial_count < MAX_TRIALS)
        trials[trial_count++] = (Trial){target, timestamp_ms, timestamp_ms, true, false};
    return true;
}

/*
 * Accuracy: the share of trials whose target was on screen during them, rest trials (whose target
 * was never on screen) left out. Selections per minute: those correct trials over their time.
 */
bool StopCalibration(void)
{
    if (!calibrating) return false;
    int counted = 0, correct = 0;
    double minutes = 0;
    for (int i = 0; i < trial_count; i++) {
        bool rest = true;
        for (int j = 0; j < seen_count; j++) rest &= seen[j] != trials[i].target;
        if (rest) continue;
        counted++;
        correct += trials[i].on_screen;
        minutes += (trials[i].end - trials[i].start) / 60000.0;
    }
    float accuracy = counted ? 100.0f * (float)correct / (float)counted : 0;
    float spm = minutes > 0 ? (float)(correct / minutes) : 0;
    calibrating = false;
    for (int i = 0; i < sensor_count; i++) {
        if (!sensors[i].calibrating) continue;
        sensors[i].calibrating = false;
        p.OnCalibrationEnd(sensors[i].id, accuracy, spm);
        p.OnDeviceStateUpdated(sensors[i].id, DECODING);
        p.onSensorEvent((int32_t)sensors[i].id, event(BCI, BCI_CALIBRATION_STOPPED));
    }
    return true;
}

/* The simulated wearer looks at the target (goal true) or at no target (goal false). */
void TestSet(uint32_t device, uint32_t target, int32_t goal)
{
    Sensor *s = find_sensor(device);
    if (!s) return;
    s->gaze = goal ? GAZE_TARGET : GAZE_NONE;
    s->gaze_target = target;
}

void TestAddSensor(void) { add_sensor(); }

void TestRemoveSensor(uint32_t id)
{
    Sensor *s = find_sensor(id);
    if (!s) return;
    if (s->connected) unregister_sensor(s);
    *s = sensors[--sensor_count];
    list_changed = true;
}
