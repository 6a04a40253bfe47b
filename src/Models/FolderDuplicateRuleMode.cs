namespace PhotoOrganizerAI.Models;

/// <summary>
/// The folder rule applied to duplicates: same score, or lower score, marks a photo as a duplicate.
/// </summary>
public enum FolderDuplicateRuleMode
{
    SameScoreMarkDuplicate,
    LowerScoreMarkDuplicate,
}
