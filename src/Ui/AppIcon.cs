/*
 * Icon choices; None is zero, so a default AppIcon means no icon, others numbering from one.
 */
namespace BOMInventoryClient.Ui;

public enum AppIcon
{
    None = 0,
    Search,
    Refresh,
    Plus,
    Download,
    Upload,
    Edit,
    Delete,
    Box,
    Layers,
    Warehouse,
    Chart,
    Database,
    Truck,
    Swap,
    People,
    Document,
    User,
    Building,
    Clock,
    Eye,
    EyeOff,
    ChevronLeft,
    ChevronRight,
    Logo
}
