/*
 * Stand-in for a smart card's PIN try counters. SoftHSM2 (the card stand-in) counts no wrong PINs
 * and never blocks one, which a card does. This PKCS#11 module hands on every call to SoftHSM2 and
 * adds the counters: after MAX_TRIES wrong user PINs (or SO PINs, the PUKs) in a row the PIN is
 * locked (CKR_PIN_LOCKED), the token flags tell COUNT_LOW / FINAL_TRY / LOCKED, a right PIN resets
 * its counter and C_InitPIN (unblock with the PUK) resets the user PIN's. C_Logout without a login
 * gives CKR_USER_NOT_LOGGED_IN, as PKCS#11 says (SoftHSM2 answers CKR_OK). The counters live as long
 * as the process that loaded the module (it is linked never to be unloaded, so they outlast
 * C_Finalize). stubs/make-card.sh builds it into the token folder.
 */
#include <dlfcn.h>
#include <pthread.h>
#include <p11-kit/pkcs11.h>

#define MAX_TRIES 3
#define MAX_SLOTS 64

static CK_FUNCTION_LIST *softhsm;
static CK_FUNCTION_LIST card;
static pthread_mutex_t mutex = PTHREAD_MUTEX_INITIALIZER;
static struct { CK_SLOT_ID slot; int wrong[2]; } counters[MAX_SLOTS];
static int counterCount;

/* The wrong tries in a row of the slot's user PIN (0) or SO PIN (1). */
static int *wrong_tries(CK_SLOT_ID slot, int so)
{
	int i;
	for (i = 0; i < counterCount; i++)
		if (counters[i].slot == slot)
			return &counters[i].wrong[so];
	if (counterCount == MAX_SLOTS)
		return &counters[0].wrong[so];
	counters[counterCount].slot = slot;
	return &counters[counterCount++].wrong[so];
}

static CK_FLAGS try_flags(int wrong, CK_FLAGS low, CK_FLAGS finalTry, CK_FLAGS locked)
{
	return wrong >= MAX_TRIES ? locked : wrong == MAX_TRIES - 1 ? low | finalTry : wrong > 0 ? low : 0;
}

static CK_RV card_GetTokenInfo(CK_SLOT_ID slot, CK_TOKEN_INFO_PTR info)
{
	CK_RV rv = softhsm->C_GetTokenInfo(slot, info);
	if (rv == CKR_OK) {
		pthread_mutex_lock(&mutex);
		info->flags &= ~(CKF_USER_PIN_COUNT_LOW | CKF_SO_PIN_COUNT_LOW);
		info->flags |= try_flags(*wrong_tries(slot, 0), CKF_USER_PIN_COUNT_LOW, CKF_USER_PIN_FINAL_TRY, CKF_USER_PIN_LOCKED);
		info->flags |= try_flags(*wrong_tries(slot, 1), CKF_SO_PIN_COUNT_LOW, CKF_SO_PIN_FINAL_TRY, CKF_SO_PIN_LOCKED);
		pthread_mutex_unlock(&mutex);
	}
	return rv;
}

static CK_RV card_Login(CK_SESSION_HANDLE session, CK_USER_TYPE userType, CK_UTF8CHAR_PTR pin, CK_ULONG pinLen)
{
	CK_SESSION_INFO info;
	CK_RV rv = softhsm->C_GetSessionInfo(session, &info);
	int *wrong;
	if (rv != CKR_OK || (userType != CKU_USER && userType != CKU_SO))
		return rv != CKR_OK ? rv : softhsm->C_Login(session, userType, pin, pinLen);
	pthread_mutex_lock(&mutex);
	wrong = wrong_tries(info.slotID, userType == CKU_SO);
	if (*wrong >= MAX_TRIES) {
		rv = CKR_PIN_LOCKED;
	} else {
		rv = softhsm->C_Login(session, userType, pin, pinLen);
		if (rv == CKR_PIN_INCORRECT)
			(*wrong)++;
		else if (rv == CKR_OK)
			*wrong = 0;
	}
	pthread_mutex_unlock(&mutex);
	return rv;
}

static CK_RV card_InitPIN(CK_SESSION_HANDLE session, CK_UTF8CHAR_PTR pin, CK_ULONG pinLen)
{
	CK_SESSION_INFO info;
	CK_RV rv = softhsm->C_InitPIN(session, pin, pinLen);
	if (rv == CKR_OK && softhsm->C_GetSessionInfo(session, &info) == CKR_OK) {
		pthread_mutex_lock(&mutex);
		*wrong_tries(info.slotID, 0) = 0;
		pthread_mutex_unlock(&mutex);
	}
	return rv;
}

static CK_RV card_Logout(CK_SESSION_HANDLE session)
{
	CK_SESSION_INFO info;
	CK_RV rv = softhsm->C_GetSessionInfo(session, &info);
	if (rv == CKR_OK && (info.state == CKS_RO_PUBLIC_SESSION || info.state == CKS_RW_PUBLIC_SESSION))
		return CKR_USER_NOT_LOGGED_IN;
	return rv != CKR_OK ? rv : softhsm->C_Logout(session);
}

CK_RV C_GetFunctionList(CK_FUNCTION_LIST_PTR_PTR list)
{
	if (softhsm == NULL) {
		void *library = dlopen("/usr/lib/softhsm/libsofthsm2.so", RTLD_NOW);
		CK_C_GetFunctionList getFunctionList = library ? (CK_C_GetFunctionList) dlsym(library, "C_GetFunctionList") : NULL;
		if (getFunctionList == NULL || getFunctionList(&softhsm) != CKR_OK)
			return CKR_GENERAL_ERROR;
		card = *softhsm;
		card.C_GetFunctionList = C_GetFunctionList;
		card.C_GetTokenInfo = card_GetTokenInfo;
		card.C_Login = card_Login;
		card.C_InitPIN = card_InitPIN;
		card.C_Logout = card_Logout;
	}
	*list = &card;
	return CKR_OK;
}
