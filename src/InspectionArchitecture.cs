/*
 * Architectures an inspection can report. Unknown is the default value.
 */
namespace Yak
{
  public enum InspectionArchitecture
  {
    Unknown, AnyCPU, X86, X64, Arm, Arm64, IA64
  }
}
