/*
 * Stand-in for winscep.dll, the native SCEP client that TunnelClient.WinScepAdapter and
 * TunnelConfigProviderImpl P/Invoke. Plain stand-in: EnrollScep does no SCEP exchange of its
 * own. It fetches the enrollment URL once through the registered data-request callback (so the
 * managed, HMAC-signed request runs) and hands the returned bytes (the PKCS#12 the management
 * console stand-in issues) to the success callback, or calls the error callback.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

/* Room for the fetched bytes; the managed callback copies the whole answer into it. */
#define RESPONSE_BUFFER_SIZE (1 << 20)

/* TunnelClient.ScepDataResponse as Marshal.StructureToPtr lays it out (strings as char *). */
typedef struct {
    int64_t length;
    char *content_type;
    int32_t content_type_length;
    char *content_encoding;
    int32_t content_encoding_length;
    int32_t status_code;
    char *error_description;
} scep_data_response;

typedef void (*success_callback)(const unsigned char *data, int size);
typedef void (*error_callback)(int error, const char *description);
typedef void (*data_request_callback)(void **context, const char *url, scep_data_response *response, unsigned char *data);
typedef void (*log_callback)(int level, const char *message);

static data_request_callback data_request;
static log_callback log_handler;

void SetScepDataRequestCallback(data_request_callback callback) { data_request = callback; }

void SetLogCallback(log_callback callback) { log_handler = callback; }

int32_t WsoInitCryptoLibrary(void) { return 1; }

int32_t WsoDeInitCryptoLibrary(void) { return 1; }

/* Returns 1: the enrollment ran, and its result went to one of the two callbacks. */
int EnrollScep(success_callback on_success, error_callback on_error, const char *enrollment_url, const char *challenge,
               const char *subject_name, const char *subject_alternative_name, int key_usage_flags, int key_size,
               const char *key_type, const char *pkcs_password)
{
    fprintf(stderr, "[winscep] enroll %s subject %s san %s key %s %d usage %d\n", enrollment_url, subject_name,
            subject_alternative_name, key_type, key_size, key_usage_flags);
    if (!data_request) {
        on_error(-1, "no data request callback");
        return 1;
    }
    /* Zeroed, because the callback frees the old strings before it writes the new ones. */
    scep_data_response response = { 0 };
    void *context = NULL;
    unsigned char *data = malloc(RESPONSE_BUFFER_SIZE);
    data_request(&context, enrollment_url, &response, data);
    if (response.status_code == 200 && response.length > 0)
        on_success(data, (int)response.length);
    else
        on_error(response.status_code, response.error_description ? response.error_description : "");
    free(response.content_type);
    free(response.content_encoding);
    free(response.error_description);
    free(data);
    return 1;
}

/* There is no test enrollment in the stand-in. */
int EnrollScepTest(const uint16_t *pkcs_password) { return 0; }

/* Writes size bytes of data to the file; 1 on success. */
int SaveDataToFile(int size, const unsigned char *data, const char *file_path)
{
    FILE *file = fopen(file_path, "wb");
    if (!file)
        return 0;
    int written = fwrite(data, 1, size, file) == (size_t)size;
    return fclose(file) == 0 && written;
}
