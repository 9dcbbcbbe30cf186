/*
 * Supplies the HttpClient for control-service calls through a single Create method.
 */
namespace CalneRel.Services.Control;

public interface IPlanetControlHttpClientFactory
{
    System.Net.Http.HttpClient Create();
}
