/*
 * Three ways to treat an imported item that clashes with an existing one.
 */
namespace SmartScheduler.Core.Portability;

public enum ImportConflictMode
{
    Skip,
    Overwrite,
    AddAsNew
}
