using Microsoft.AspNetCore.Components;

namespace Pelsavik.Web.Components.Pages;

public partial class NotFound
{
}
