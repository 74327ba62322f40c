/*
 * Stores, reads and deletes string values in Redis through one shared connection multiplexer. Each
 * call picks its logical database by casting the RedisDbEnum value to its number.
 */
using E_KYC.DAL.Enum;
using StackExchange.Redis;

namespace E_KYC.API.Services;

public interface IRedisRepository
{
    Task<bool> SetStringAsync(string key, string value, TimeSpan? expiry, RedisDbEnum redisDb);
    Task<string?> GetStringAsync(string key, RedisDbEnum redisDb);
    Task<bool> DeleteKeyAsync(string key, RedisDbEnum redisDb);
}

public class RedisRepository : IRedisRepository
{
    private readonly IConnectionMultiplexer _redis;

    public RedisRepository(IConnectionMultiplexer redis)
    {
        _redis = redis;
    }

    public Task<bool> SetStringAsync(string key, string value, TimeSpan? expiry, RedisDbEnum redisDb)
        => _redis.GetDatabase((int)redisDb).StringSetAsync(key, value, expiry is { } ttl ? ttl : default(Expiration));

    /// <summary>
    /// Awaiting converts the RedisValue to string?, so a missing key gives null.
    /// </summary>
    public async Task<string?> GetStringAsync(string key, RedisDbEnum redisDb)
        => await _redis.GetDatabase((int)redisDb).StringGetAsync(key);

    public Task<bool> DeleteKeyAsync(string key, RedisDbEnum redisDb)
        => _redis.GetDatabase((int)redisDb).KeyDeleteAsync(key);
}
