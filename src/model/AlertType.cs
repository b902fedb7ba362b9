/*
 * Kinds of alert: error, OK and upgrade.
 */
namespace RalviTia.model
{
    public enum AlertType
    {
        Error,
        OK,
        Upgrade
    }
}
