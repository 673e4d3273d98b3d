-- Accounts: their password (bcrypt, checked here), the special operations they may do, their settings.
CREATE EXTENSION IF NOT EXISTS pgcrypto;

CREATE TABLE accounts (
    accountid uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    email varchar(200) NOT NULL UNIQUE,
    passwordhash text NOT NULL,
    firstname varchar(100) NOT NULL DEFAULT '',
    lastname varchar(100) NOT NULL DEFAULT '',
    specialops int NOT NULL DEFAULT 0,
    brandid int,
    active boolean NOT NULL DEFAULT true,
    created timestamp NOT NULL DEFAULT LOCALTIMESTAMP
);

-- The active account with that email and password (or that id, for a token it holds), of that brand when given.
CREATE FUNCTION vellevanx.accountlogin(email varchar DEFAULT NULL, password varchar DEFAULT NULL,
                                       accountid uuid DEFAULT NULL, brandid int DEFAULT NULL)
RETURNS TABLE (accountid uuid, email varchar, firstname varchar, lastname varchar, specialops int)
LANGUAGE sql AS $$
    SELECT a.accountid, a.email, a.firstname, a.lastname, a.specialops
    FROM accounts a
    WHERE a.active
      AND (accountlogin.brandid IS NULL OR a.brandid = accountlogin.brandid)
      AND ((accountlogin.accountid IS NOT NULL AND a.accountid = accountlogin.accountid)
           OR (accountlogin.accountid IS NULL AND lower(a.email) = lower(accountlogin.email)
               AND a.passwordhash = crypt(accountlogin.password, a.passwordhash)))
$$;

CREATE TABLE accountsettings (
    accountid uuid NOT NULL REFERENCES accounts,
    settingsname varchar(50) NOT NULL,
    settingsxml text NOT NULL,
    updated timestamp NOT NULL DEFAULT LOCALTIMESTAMP,
    PRIMARY KEY (accountid, settingsname)
);

CREATE FUNCTION vellevanx.saveaccountsettings(accountid uuid, settingsname varchar, settingsxml text, OUT rowsaffected int)
LANGUAGE plpgsql AS $$
#variable_conflict use_column
BEGIN
    INSERT INTO accountsettings AS s (accountid, settingsname, settingsxml)
    VALUES (saveaccountsettings.accountid, saveaccountsettings.settingsname, saveaccountsettings.settingsxml)
    ON CONFLICT (accountid, settingsname) DO UPDATE SET settingsxml = EXCLUDED.settingsxml, updated = LOCALTIMESTAMP;
    GET DIAGNOSTICS rowsaffected = ROW_COUNT;
END
$$;
