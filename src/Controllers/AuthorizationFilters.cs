namespace TorteVan.Worksheets.WebApi.Controllers
{
}
