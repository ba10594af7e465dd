/*
 * Enumerations for inspection workflow, test outcomes, device security state and stress test
 * kinds; AppDbContext stores most of them as their member names.
 */
namespace ValvoDex.Models;

public enum InspectionStatus { Draft, InProgress, Completed, Certified, Cancelled }
public enum TestCategory { Device, Display, Camera, Audio, Battery, Signal, Connectivity, Sensor, Physical, Performance }
public enum TestResult { Pass, Warning, Fail, Skipped, NotSupported }

public enum BootloaderStatus { Locked, Unlocked, Unknown }
public enum RootStatus { Clean, Rooted, Unknown }
public enum StressType { Cpu, Battery, Charging, Gpu }
