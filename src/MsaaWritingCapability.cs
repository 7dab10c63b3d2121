/*
 * Immutable record holding field and caret bounds, caret source, role, state and locality token.
 */
namespace Galdeto.IntelliSense.Host;

internal sealed record MsaaWritingCapability(
    PhysicalBounds FieldBounds,
    PhysicalBounds CaretBounds,
    string CaretSource,
    int Role,
    int State,
    string LocalityToken);
