/*
 * Stand-in for the smart-card vendor's heal library (gemheal) and for the cards in the readers,
 * which are devices and can't be had here. It exports the two functions that GEMHealer binds.
 *
 * The card in reader R is a text file named R in the folder that GEMHEAL_CARDS names (the current
 * folder when it is unset), holding the card's PIN and its state, "ok" or "damaged": "1234 damaged".
 *
 * Build: gcc -shared -fPIC -o stubs/libgemheal.so stubs/gemheal.c
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define CKR_OK                0x00000000u
#define CKR_GENERAL_ERROR     0x00000005u
#define CKR_PIN_INCORRECT     0x000000A0u
#define CKR_SLOT_NAME_INVALID 0x89000002u
#define CKR_WRONG_CARD_TYPE   0x89000003u

/* Reads the card in the reader, checks its state and the PIN, and says whether it is damaged. */
static unsigned int read_card(const char *szSlotName, const char *szPIN, char *path, size_t size, int *damaged)
{
    const char *folder = getenv("GEMHEAL_CARDS");
    char pin[64], state[64];
    FILE *card;
    int fields;

    snprintf(path, size, "%s/%s", folder != NULL ? folder : ".", szSlotName);
    card = fopen(path, "r");
    if (card == NULL)
    {
        return CKR_SLOT_NAME_INVALID;
    }
    fields = fscanf(card, "%63s %63s", pin, state);
    fclose(card);

    if (fields != 2 || (strcmp(state, "ok") != 0 && strcmp(state, "damaged") != 0))
    {
        return CKR_WRONG_CARD_TYPE;
    }
    if (strcmp(pin, szPIN) != 0)
    {
        return CKR_PIN_INCORRECT;
    }
    *damaged = strcmp(state, "damaged") == 0;
    return CKR_OK;
}

unsigned int GemAnalyzeCard(const char *szSlotName, const char *szPIN, int *piCardModified)
{
    char path[4096];
    int damaged = 0;
    unsigned int rv = read_card(szSlotName, szPIN, path, sizeof(path), &damaged);

    if (rv == CKR_OK)
    {
        *piCardModified = damaged;
    }
    return rv;
}

unsigned int GemHealCard(const char *szSlotName, const char *szPIN, int *piCardModified)
{
    char path[4096];
    int damaged = 0;
    unsigned int rv = read_card(szSlotName, szPIN, path, sizeof(path), &damaged);
    FILE *card;

    if (rv != CKR_OK)
    {
        return rv;
    }
    if (damaged)
    {
        card = fopen(path, "w");
        if (card == NULL)
        {
            return CKR_GENERAL_ERROR;
        }
        fprintf(card, "%s ok\n", szPIN);
        fclose(card);
    }
    *piCardModified = damaged;
    return CKR_OK;
}
