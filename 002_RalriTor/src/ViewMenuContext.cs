using System.Collections.Generic;
using GustUI.Models;

namespace RalriTor;

/// <summary>
/// The View menu's section content.
/// </summary>
public interface IViewMenuContext
{
    /// <summary>
    /// Supplies the items for the View menu's sections.
    /// </summary>
    List<MenuItemModel> MenuSections();
}
