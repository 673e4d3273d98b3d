-- Sharing and collaboration: the shares of projects (the project version shared and what the share shows),
-- proof renders, the invitations to a project's team, its team, and the sections its members have checked out.
CREATE TABLE userprojectshared (
    userprojectsharedpk bigserial PRIMARY KEY,
    userprojectpk bigint NOT NULL REFERENCES userprojects,
    clientid uuid NOT NULL,
    userid uuid NOT NULL REFERENCES accounts,
    versionid uuid NOT NULL REFERENCES userprojectversions,
    projectxml xml NOT NULL,
    sharexml text NOT NULL,
    created timestamp NOT NULL DEFAULT LOCALTIMESTAMP
);
CREATE TABLE userprojectproofs (
    userprojectproofpk bigserial PRIMARY KEY,
    rendererjobpk bigint NOT NULL REFERENCES rendererjobs,
    requestedby uuid NOT NULL REFERENCES accounts,
    prooftype int NOT NULL,
    pagestorender text NOT NULL DEFAULT '',
    proofxml text NOT NULL,
    created timestamp NOT NULL DEFAULT LOCALTIMESTAMP
);
CREATE TABLE collaborationinvitations (
    invitationid uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    userprojectpk bigint NOT NULL REFERENCES userprojects,
    email varchar(200) NOT NULL,
    role varchar(50) NOT NULL,
    installationid uuid,
    created timestamp NOT NULL DEFAULT LOCALTIMESTAMP,
    acceptedby uuid REFERENCES accounts
);
CREATE TABLE collaborationteams (
    userprojectpk bigint NOT NULL REFERENCES userprojects,
    accountid uuid NOT NULL REFERENCES accounts,
    role varchar(50) NOT NULL,
    joined timestamp NOT NULL DEFAULT LOCALTIMESTAMP,
    PRIMARY KEY (userprojectpk, accountid)
);
CREATE TABLE sectioncheckouts (
    userprojectpk bigint NOT NULL REFERENCES userprojects,
    sectionid uuid NOT NULL,
    accountid uuid NOT NULL REFERENCES accounts,
    installationid uuid,
    since timestamp NOT NULL DEFAULT LOCALTIMESTAMP,
    PRIMARY KEY (userprojectpk, sectionid)
);

-- The owner of a project when the account may work on it (it owns it or is on its team), else nothing.
CREATE FUNCTION vellevanx.getuserprojectowner(projectpk bigint, accountid uuid) RETURNS text
LANGUAGE sql AS $$
    SELECT p.userid::text FROM userprojects p WHERE p.userprojectpk = $1
      AND (p.userid = $2 OR EXISTS (SELECT 1 FROM collaborationteams t WHERE t.userprojectpk = p.userprojectpk AND t.accountid = $2))
$$;

-- Shares the latest version of an account's project with what the share shows; answers the share (nothing
-- when the account has no such project).
CREATE FUNCTION vellevanx.shareuserproject(userid uuid, clientid uuid, sharexml text) RETURNS bigint
LANGUAGE sql AS $$
    INSERT INTO userprojectshared (userprojectpk, clientid, userid, versionid, projectxml, sharexml)
    SELECT p.userprojectpk, p.clientid, p.userid, v.versionid, v.projectxml, $3
    FROM userprojects p JOIN userprojectversions v ON v.userprojectpk = p.userprojectpk
    WHERE p.userid = $1 AND p.clientid = $2 ORDER BY v.versionnumber DESC LIMIT 1
    RETURNING userprojectsharedpk
$$;

-- Queues a proof render of the latest version of a project the account may work on (by its pk, or by the
-- account's client id when no pk is given); answers the render job (nothing when there is no such project).
CREATE FUNCTION vellevanx.requestuserprojectproof(projectpk bigint, accountid uuid, clientid uuid, proofxml text, pagestorender text,
    prooftype int) RETURNS bigint
LANGUAGE sql AS $$
    WITH p AS (SELECT p.userprojectpk FROM userprojects p
               WHERE CASE WHEN $1 > 0 THEN p.userprojectpk = $1 AND vellevanx.getuserprojectowner($1, $2) IS NOT NULL
                          ELSE p.userid = $2 AND p.clientid = $3 END),
         j AS (INSERT INTO rendererjobs (jobtype, userprojectpk) SELECT 'P', p.userprojectpk FROM p RETURNING rendererjobpk),
         r AS (INSERT INTO userprojectproofs (rendererjobpk, requestedby, prooftype, pagestorender, proofxml)
               SELECT j.rendererjobpk, $2, $6, COALESCE($5, ''), $4 FROM j)
    SELECT rendererjobpk FROM j
$$;

-- An account's shares made between two times (either may be left open), newest first.
CREATE FUNCTION vellevanx.getuserprojectsharehistory(userid uuid, fromdate timestamp DEFAULT NULL, todate timestamp DEFAULT NULL)
RETURNS TABLE (userprojectsharedpk bigint, userprojectpk bigint, clientid uuid, name varchar, versionnumber int, created timestamp)
LANGUAGE sql AS $$
    SELECT s.userprojectsharedpk, s.userprojectpk, s.clientid, p.name, v.versionnumber, s.created
    FROM userprojectshared s JOIN userprojects p ON p.userprojectpk = s.userprojectpk JOIN userprojectversions v ON v.versionid = s.versionid
    WHERE s.userid = $1 AND ($2 IS NULL OR s.created >= $2) AND ($3 IS NULL OR s.created <= $3)
    ORDER BY s.userprojectsharedpk DESC
$$;

-- An account's shared projects, each with its latest share and how many shares it has.
CREATE FUNCTION vellevanx.getuserprojectsharelist(userid uuid)
RETURNS TABLE (userprojectpk bigint, clientid uuid, name varchar, userprojectsharedpk bigint, shares bigint, created timestamp)
LANGUAGE sql AS $$
    SELECT p.userprojectpk, p.clientid, p.name, MAX(s.userprojectsharedpk), COUNT(*), MAX(s.created)
    FROM userprojectshared s JOIN userprojects p ON p.userprojectpk = s.userprojectpk
    WHERE s.userid = $1 GROUP BY p.userprojectpk ORDER BY p.userprojectpk
$$;

-- A share (of that project when a client id is given; the project's latest share when no share is given), what
-- it shows, and the page ratio of the project's product.
CREATE FUNCTION vellevanx.getuserprojectshare(userprojectsharedpk bigint DEFAULT NULL, clientid uuid DEFAULT NULL)
RETURNS TABLE (userprojectpk bigint, clientid uuid, userid uuid, sharexml text, projectxml text, ratio double precision)
LANGUAGE sql AS $$
    SELECT s.userprojectpk, s.clientid, s.userid, s.sharexml, s.projectxml::text, st.ratio
    FROM userprojectshared s JOIN userprojects p ON p.userprojectpk = s.userprojectpk
    LEFT JOIN productsubtypes st ON st.productsubtypepk = p.productsubtypepk
    WHERE ($1 IS NULL OR s.userprojectsharedpk = $1) AND ($2 IS NULL OR s.clientid = $2)
    ORDER BY s.userprojectsharedpk DESC LIMIT 1
$$;

-- Invites people (by email) to the team of an account's own project; answers the invitations (nothing when the
-- project is not the account's).
CREATE FUNCTION vellevanx.usercollaborationrequest(accountid uuid, projectpk bigint, installationid uuid, emails text, roles text)
RETURNS TABLE (invitationid uuid, email varchar, name varchar)
LANGUAGE sql AS $$
    INSERT INTO collaborationinvitations AS i (userprojectpk, email, role, installationid)
    SELECT p.userprojectpk, e.email, e.role, $3 FROM userprojects p,
        unnest(string_to_array($4, ','), string_to_array($5, ',')) AS e(email, role)
    WHERE p.userprojectpk = $2 AND p.userid = $1
    RETURNING i.invitationid, i.email, (SELECT p.name FROM userprojects p WHERE p.userprojectpk = $2)
$$;

-- The invitee's account (with the invitation's email) joins the project's team: the project, or 34 when there is
-- no such open invitation, 19 when it is another email's.
CREATE FUNCTION vellevanx.acceptcollaborationrequest(accountid uuid, invitationid uuid, OUT projectpk bigint, OUT result int)
LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE i collaborationinvitations;
BEGIN
    SELECT * INTO i FROM collaborationinvitations c WHERE c.invitationid = $2 AND c.acceptedby IS NULL;
    result := CASE WHEN i.invitationid IS NULL THEN 34
                   WHEN NOT EXISTS (SELECT 1 FROM accounts a WHERE a.accountid = $1 AND lower(a.email) = lower(i.email)) THEN 19 ELSE 0 END;
    IF result = 0 THEN
        UPDATE collaborationinvitations c SET acceptedby = $1 WHERE c.invitationid = $2;
        INSERT INTO collaborationteams (userprojectpk, accountid, role) VALUES (i.userprojectpk, $1, i.role)
        ON CONFLICT (userprojectpk, accountid) DO UPDATE SET role = EXCLUDED.role;
        projectpk := i.userprojectpk;
    END IF;
END
$$;

-- A project's team as the account sees it (nothing when it may not work on the project): its owner, its
-- members and the invitations still open.
CREATE FUNCTION vellevanx.getcollaborationteam(accountid uuid, projectpk bigint)
RETURNS TABLE (kind text, id text, email varchar, firstname varchar, lastname varchar, role varchar)
LANGUAGE sql AS $$
    SELECT 'Owner', a.accountid::text, a.email, a.firstname, a.lastname, 'owner'
    FROM userprojects p JOIN accounts a ON a.accountid = p.userid WHERE p.userprojectpk = $2 AND vellevanx.getuserprojectowner($2, $1) IS NOT NULL
    UNION ALL
    SELECT 'Member', a.accountid::text, a.email, a.firstname, a.lastname, t.role
    FROM collaborationteams t JOIN accounts a ON a.accountid = t.accountid WHERE t.userprojectpk = $2 AND vellevanx.getuserprojectowner($2, $1) IS NOT NULL
    UNION ALL
    SELECT 'Invitation', i.invitationid::text, i.email, NULL, NULL, i.role
    FROM collaborationinvitations i WHERE i.userprojectpk = $2 AND i.acceptedby IS NULL AND vellevanx.getuserprojectowner($2, $1) IS NOT NULL
$$;

-- The owner changes members' roles (accountids, roles: comma lists) or, with remove, takes members off the team
-- (their checked-out sections are released): 0, or 19 when the account does not own the project.
CREATE FUNCTION vellevanx.editcollaborationteam(accountid uuid, projectpk bigint, accountids text, roles text, remove boolean) RETURNS int
LANGUAGE plpgsql AS $$
#variable_conflict use_column
BEGIN
    IF NOT EXISTS (SELECT 1 FROM userprojects p WHERE p.userprojectpk = $2 AND p.userid = $1) THEN RETURN 19; END IF;
    IF $5 THEN
        DELETE FROM sectioncheckouts s WHERE s.userprojectpk = $2 AND s.accountid::text = ANY (string_to_array($3, ','));
        DELETE FROM collaborationteams t WHERE t.userprojectpk = $2 AND t.accountid::text = ANY (string_to_array($3, ','));
    ELSE
        UPDATE collaborationteams t SET role = e.role FROM unnest(string_to_array($3, ','), string_to_array($4, ',')) AS e(id, role)
        WHERE t.userprojectpk = $2 AND t.accountid::text = e.id;
    END IF;
    RETURN 0;
END
$$;

-- Checks a section out (checkout) or in for the account. Answers 0, 19 when the account may not work on the
-- project, or 20 with the holder and since when another account holds it (the project's owner may override).
CREATE FUNCTION vellevanx.usersectioncheckout(accountid uuid, projectpk bigint, installationid uuid, sectionid uuid,
    overrideowner boolean, checkout boolean, OUT result int, OUT checkedoutby text, OUT checkedoutsince timestamp)
LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE holder uuid;
BEGIN
    IF vellevanx.getuserprojectowner($2, $1) IS NULL THEN result := 19; RETURN; END IF;
    SELECT s.accountid, a.email, s.since INTO holder, checkedoutby, checkedoutsince
    FROM sectioncheckouts s JOIN accounts a ON a.accountid = s.accountid WHERE s.userprojectpk = $2 AND s.sectionid = $4;
    IF holder IS NOT NULL AND holder <> $1
       AND NOT ($5 AND EXISTS (SELECT 1 FROM userprojects p WHERE p.userprojectpk = $2 AND p.userid = $1)) THEN
        result := 20; RETURN;
    END IF;
    DELETE FROM sectioncheckouts s WHERE s.userprojectpk = $2 AND s.sectionid = $4;
    IF $6 THEN
        INSERT INTO sectioncheckouts (userprojectpk, sectionid, accountid, installationid) VALUES ($2, $4, $1, $3);
    END IF;
    result := 0; checkedoutby := NULL; checkedoutsince := NULL;
END
$$;

-- The sections of a project checked out, for an account that may work on it.
CREATE FUNCTION vellevanx.getsectioncheckouts(accountid uuid, projectpk bigint)
RETURNS TABLE (sectionid uuid, accountid uuid, email varchar, installationid uuid, since timestamp)
LANGUAGE sql AS $$
    SELECT s.sectionid, s.accountid, a.email, s.installationid, s.since
    FROM sectioncheckouts s JOIN accounts a ON a.accountid = s.accountid
    WHERE s.userprojectpk = $2 AND vellevanx.getuserprojectowner($2, $1) IS NOT NULL ORDER BY s.since, s.sectionid
$$;
