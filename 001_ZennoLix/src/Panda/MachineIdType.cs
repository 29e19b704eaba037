/*
 * Lists the kinds a machine ID can have, with Unknown as the default value.
 */
namespace ZennoLix.Panda
{
    public enum MachineIdType
    {
        Unknown,
        Windows,
        MotherBoard,
        CPU,
    }
}
