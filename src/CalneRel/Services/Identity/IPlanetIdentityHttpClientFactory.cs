/*
 * Supplies the HttpClient for identity-service calls through a single Create method.
 */
namespace CalneRel.Services.Identity;

public interface IPlanetIdentityHttpClientFactory
{
    System.Net.Http.HttpClient Create();
}
