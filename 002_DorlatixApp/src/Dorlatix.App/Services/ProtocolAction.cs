/*
 * Enumerates three protocol actions; None comes first, so default(ProtocolAction) is None.
 */
namespace Dorlatix.App.Services;

internal enum ProtocolAction
{
    None,

    RegisterForUser,

    RemoveStaleUser,
}
