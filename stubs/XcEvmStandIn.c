/* Engine stand-in: a small working replacement for the native cross-correlation EVM engine
 * (XC_EVM_IP.dll), which can't be had on these machines. Written from the entry points that the
 * library's SafeNativeMethods declares; built by StandIn.targets with gcc. Its licence manager
 * always refuses, so Initialize returns -1 and opens nothing; only tests open a session, through
 * XcEvmStandIn_OpenSession. */
#include <math.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

enum { OK = 0, LICENCE_REFUSED = -1, SYMBOL_MISMATCH = -2, POWER_OUT_OF_RANGE = -3, SETTING_REJECTED = -4 };

/* Per constellation point, over the captures of one average. */
typedef struct {
  int32_t n;
  double *sumRe, *sumIm, *sumSq, *cross, *lastRe, *lastIm, *refSq;
} Points;

typedef struct {
  int32_t averagingType, hasPower, count, symbols, refLength;
  double power, attenuator;
  float *refRe, *refIm;
  Points data, pilot;
} Session;

/* The licence manager can't be had here: its stand-in refuses every request. */
static bool LicenceGranted(void) { return false; }

static Session *Use(void **in, void **out)
{
  *out = *in;
  return *in;
}

static void Reset(Points *p, int32_t n)
{
  free(p->sumRe);
  p->n = n;
  p->sumRe = calloc(7 * (size_t)n + 1, sizeof(double));
  p->sumIm = p->sumRe + n;
  p->sumSq = p->sumIm + n;
  p->cross = p->sumSq + n;
  p->lastRe = p->cross + n;
  p->lastIm = p->lastRe + n;
  p->refSq = p->lastIm + n;
}

static float Level(double x, int32_t side, double scale)
{
  double k = floor((x / scale + side - 1) / 2 + 0.5);
  k = k < 0 ? 0 : k > side - 1 ? side - 1 : k;
  return (float)((2 * k - (side - 1)) * scale);
}

/* Nearest point of the square QAM of `bits` bits per symbol at unit average power; bits 1 is
 * +1 / -1 on the real axis (the WLAN pilots). */
static void Nearest(const float *re, const float *im, int32_t n, int32_t bits, float *refRe, float *refIm)
{
  int32_t side = bits == 1 ? 2 : 1 << (bits / 2);
  double scale = bits == 1 ? 1 : sqrt(3.0 / (2.0 * (side * side - 1)));
  for (int32_t i = 0; i < n; i++) {
    refRe[i] = Level(re[i], side, scale);
    refIm[i] = bits == 1 ? 0 : Level(im[i], side, scale);
  }
}

static void Add(Points *p, int32_t k, const float *re, const float *im, const float *refRe, const float *refIm)
{
  for (int32_t i = 0; i < p->n; i++) {
    double eRe = re[i] - refRe[i], eIm = im[i] - refIm[i];
    if (k >= 2) p->cross[i] += eRe * p->lastRe[i] + eIm * p->lastIm[i];
    p->sumRe[i] += eRe;
    p->sumIm[i] += eIm;
    p->sumSq[i] += eRe * eRe + eIm * eIm;
    p->lastRe[i] = eRe;
    p->lastIm[i] = eIm;
    p->refSq[i] = (double)refRe[i] * refRe[i] + (double)refIm[i] * refIm[i];
  }
}

/* Cross-correlated error power of the points first, first + step, ... below end. */
static double Power(const Session *s, const Points *p, int32_t first, int32_t step, int32_t end)
{
  double k = s->count, sum = 0;
  if (k < 2) return 0;
  for (int32_t i = first; i < end; i += step) {
    sum += s->averagingType == 0
        ? p->cross[i] / (k - 1)
        : (p->sumRe[i] * p->sumRe[i] + p->sumIm[i] * p->sumIm[i] - p->sumSq[i]) / (k * (k - 1));
  }
  return sum;
}

/* EVM in percent over the same points. */
static double Evm(const Session *s, const Points *p, int32_t first, int32_t step, int32_t end)
{
  double power = Power(s, p, first, step, end), ref = 0;
  for (int32_t i = first; i < end; i += step) ref += p->refSq[i];
  return power > 0 && ref > 0 ? 100 * sqrt(power / ref) : 0;
}

static int32_t Width(const Session *s, const Points *p)
{
  return s->symbols ? p->n / s->symbols : 0;
}

/* One capture; bits 0 measures the data against the reference trace (WLAN). */
static int32_t Capture(Session *s, int32_t symbols, const float *dRe, const float *dIm, const float *pRe,
                       const float *pIm, int32_t iteration, int32_t bits, double power, int32_t length,
                       int32_t pilotLength)
{
  if (power - s->attenuator > 30) return POWER_OUT_OF_RANGE;
  if (symbols < 1 || length % symbols || pilotLength % symbols) return SYMBOL_MISMATCH;
  if (bits == 0 ? s->refLength != length : bits < 2 || bits > 10 || bits % 2) return SYMBOL_MISMATCH;
  if (iteration == 0 || s->count == 0) {
    Reset(&s->data, length);
    Reset(&s->pilot, pilotLength);
    s->count = 0;
  } else if (length != s->data.n || pilotLength != s->pilot.n) {
    return SYMBOL_MISMATCH;
  }
  s->symbols = symbols;
  s->count++;
  float *refRe = malloc(2 * sizeof(float) * ((size_t)length + pilotLength) + 1), *refIm = refRe + length;
  if (bits == 0) {
    Add(&s->data, s->count, dRe, dIm, s->refRe, s->refIm);
  } else {
    Nearest(dRe, dIm, length, bits, refRe, refIm);
    Add(&s->data, s->count, dRe, dIm, refRe, refIm);
  }
  Nearest(pRe, pIm, pilotLength, 1, refRe, refIm);
  Add(&s->pilot, s->count, pRe, pIm, refRe, refIm);
  free(refRe);
  return OK;
}

int32_t XcEvmStandIn_OpenSession(const char *sessionName, void **session)
{
  (void)sessionName;
  *session = calloc(1, sizeof(Session));
  return OK;
}

int32_t Cross_Correlation_EVM_IP_Initialize(const char *sessionName, void **sessionHandle)
{
  *sessionHandle = NULL;
  if (!LicenceGranted()) return LICENCE_REFUSED;
  return XcEvmStandIn_OpenSession(sessionName, sessionHandle);
}

int32_t Cross_Correlation_EVM_IP_SetAverageType(void **in, void **out, int32_t averagingType)
{
  Session *s = Use(in, out);
  if (averagingType != 0 && averagingType != 1) return SETTING_REJECTED;
  s->averagingType = averagingType;
  return OK;
}

int32_t Cross_Correlation_EVM_IP_SetMeasuredPower(void **in, void **out, double measuredPower)
{
  Session *s = Use(in, out);
  s->power = measuredPower;
  s->hasPower = 1;
  return OK;
}

int32_t Cross_Correlation_EVM_IP_WLAN_SetWLANConfiguration(void **in, void **out, double channelBandwidth,
    int32_t standard, int32_t channelEstimationType, int32_t interpolationType, int32_t smoothingLength,
    double relativeDelaySpread, double attenuatorAfterDut)
{
  Session *s = Use(in, out);
  if (channelBandwidth <= 0 || standard < 0 || channelEstimationType < 0 || interpolationType < 0
      || smoothingLength < 0 || relativeDelaySpread < 0 || attenuatorAfterDut < 0) return SETTING_REJECTED;
  s->attenuator = attenuatorAfterDut;
  return OK;
}

int32_t Cross_Correlation_EVM_IP_WLAN_SetReferenceConstellationTrace(void **in, void **out, const float *re,
    const float *im, int32_t symbolsMode, int32_t length)
{
  Session *s = Use(in, out);
  (void)symbolsMode;
  free(s->refRe);
  s->refRe = malloc(2 * sizeof(float) * (size_t)length + 1);
  s->refIm = s->refRe + length;
  memcpy(s->refRe, re, sizeof(float) * length);
  memcpy(s->refIm, im, sizeof(float) * length);
  s->refLength = length;
  return OK;
}

int32_t Cross_Correlation_EVM_IP_WLAN_Initiate(void **in, void **out, int32_t symbols, const float *dRe,
    const float *dIm, const float *pRe, const float *pIm, int32_t iteration, int32_t mcsIndex, double power,
    int32_t length, int32_t pilotLength)
{
  (void)mcsIndex;
  return Capture(Use(in, out), symbols, dRe, dIm, pRe, pIm, iteration, 0, power, length, pilotLength);
}

int32_t Cross_Correlation_EVM_IP_WLAN_InitiateWithConstTXP(void **in, void **out, int32_t symbols,
    const float *dRe, const float *dIm, const float *pRe, const float *pIm, int32_t iteration, int32_t mcsIndex,
    int32_t length, int32_t pilotLength)
{
  Session *s = Use(in, out);
  (void)mcsIndex;
  if (!s->hasPower) return POWER_OUT_OF_RANGE;
  return Capture(s, symbols, dRe, dIm, pRe, pIm, iteration, 0, s->power, length, pilotLength);
}

int32_t Cross_Correlation_EVM_IP_WLAN_GetLenEVMPerSubcarrierTrace(void **in, void **out,
    int32_t *pilotIndicesLength, int32_t *pilotEvmLength, int32_t *dataIndicesLength, int32_t *dataEvmLength)
{
  Session *s = Use(in, out);
  *pilotIndicesLength = *pilotEvmLength = Width(s, &s->pilot);
  *dataIndicesLength = *dataEvmLength = Width(s, &s->data);
  return OK;
}

int32_t Cross_Correlation_EVM_IP_WLAN_FetchEVMPerSubcarrierTrace(void **in, void **out, int32_t *pilotIndices,
    double *pilotEvm, double *dataIndices, double *dataEvm, int32_t pilotIndicesLength, int32_t pilotEvmLength,
    int32_t dataIndicesLength, int32_t dataEvmLength)
{
  Session *s = Use(in, out);
  int32_t pilots = Width(s, &s->pilot), data = Width(s, &s->data);
  for (int32_t c = 0; c < pilots && c < pilotIndicesLength; c++) pilotIndices[c] = c;
  for (int32_t c = 0; c < pilots && c < pilotEvmLength; c++) pilotEvm[c] = Evm(s, &s->pilot, c, pilots, s->pilot.n);
  for (int32_t c = 0; c < data && c < dataIndicesLength; c++) dataIndices[c] = c;
  for (int32_t c = 0; c < data && c < dataEvmLength; c++) dataEvm[c] = Evm(s, &s->data, c, data, s->data.n);
  return OK;
}

int32_t Cross_Correlation_EVM_IP_WLAN_GetLenEVMPerSymbolTrace(void **in, void **out, int32_t *indicesLength,
    int32_t *evmLength)
{
  Session *s = Use(in, out);
  *indicesLength = *evmLength = s->data.n ? s->symbols : 0;
  return OK;
}

int32_t Cross_Correlation_EVM_IP_WLAN_FetchEVMPerSymbolTrace(void **in, void **out, int32_t *indices,
    double *evm, int32_t indicesLength, int32_t evmLength)
{
  Session *s = Use(in, out);
  int32_t width = Width(s, &s->data), symbols = s->data.n ? s->symbols : 0;
  for (int32_t k = 0; k < symbols && k < indicesLength; k++) indices[k] = k;
  for (int32_t k = 0; k < symbols && k < evmLength; k++) evm[k] = Evm(s, &s->data, k * width, 1, (k + 1) * width);
  return OK;
}

int32_t Cross_Correlation_EVM_IP_NR_SetNRConfiguration(void **in, void **out, double channelBandwidth,
    double attenuatorAfterDut)
{
  Session *s = Use(in, out);
  if (channelBandwidth <= 0 || attenuatorAfterDut < 0) return SETTING_REJECTED;
  s->attenuator = attenuatorAfterDut;
  return OK;
}

int32_t Cross_Correlation_EVM_IP_NR_Initiate(void **in, void **out, int32_t symbols, const float *dRe,
    const float *dIm, int32_t iteration, int32_t modulationType, double power, int32_t length)
{
  return Capture(Use(in, out), symbols, dRe, dIm, NULL, NULL, iteration, modulationType, power, length, 0);
}

int32_t Cross_Correlation_EVM_IP_NR_InitiateWithConstCHP(void **in, void **out, int32_t symbols,
    const float *dRe, const float *dIm, int32_t iteration, int32_t modulationType, int32_t length)
{
  Session *s = Use(in, out);
  if (!s->hasPower) return POWER_OUT_OF_RANGE;
  return Capture(s, symbols, dRe, dIm, NULL, NULL, iteration, modulationType, s->power, length, 0);
}

int32_t Cross_Correlation_EVM_IP_FetchRMSEVM(void **in, void **out, double *rmsEvm)
{
  Session *s = Use(in, out);
  *rmsEvm = Evm(s, &s->data, 0, 1, s->data.n);
  return OK;
}

int32_t Cross_Correlation_EVM_IP_Status(void **in, void **out, bool *valid)
{
  Session *s = Use(in, out);
  *valid = s->count >= 2 && Power(s, &s->data, 0, 1, s->data.n) > 0;
  return OK;
}

int32_t Cross_Correlation_EVM_IP_Close(void **sessionHandle, int16_t forceDestroy)
{
  Session *s = *sessionHandle;
  (void)forceDestroy;
  free(s->data.sumRe);
  free(s->pilot.sumRe);
  free(s->refRe);
  free(s);
  return OK;
}
