-- User projects: each account's projects by their client id (Project/@id), the XML of every uploaded version,
-- the version each project has published, the render jobs the render servers take, and the PSPA exports.
CREATE TABLE userprojects (
    userprojectpk bigserial PRIMARY KEY,
    clientid uuid NOT NULL,
    userid uuid NOT NULL REFERENCES accounts,
    installationid uuid,
    name varchar(200) NOT NULL DEFAULT '',
    producttype int NOT NULL DEFAULT 0,
    productsubtypepk int NOT NULL DEFAULT 0,
    projectxmlversion int NOT NULL DEFAULT 0,
    accessanywhere boolean NOT NULL DEFAULT false,
    advisorrole boolean NOT NULL DEFAULT false,
    finalized timestamp,
    created timestamp NOT NULL DEFAULT LOCALTIMESTAMP,
    modified timestamp NOT NULL DEFAULT LOCALTIMESTAMP,
    UNIQUE (userid, clientid)
);
CREATE TABLE userprojectversions (
    versionid uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    userprojectpk bigint NOT NULL REFERENCES userprojects,
    versionnumber int NOT NULL,
    installationid uuid,
    projectxml xml NOT NULL,
    recovered boolean NOT NULL DEFAULT false,
    created timestamp NOT NULL DEFAULT LOCALTIMESTAMP,
    UNIQUE (userprojectpk, versionnumber)
);
CREATE TABLE publisheduserprojects (
    userprojectpk bigint PRIMARY KEY REFERENCES userprojects,
    versionid uuid NOT NULL REFERENCES userprojectversions,
    installationid uuid,
    published timestamp NOT NULL DEFAULT LOCALTIMESTAMP
);
-- jobtype: O an order line, W the web preview of a published version, F a finalized project.
-- status: Q queued, P taken by a render server, then what the render server reports (C done, E error...).
-- versionid null: the project's latest version.
CREATE TABLE rendererjobs (
    rendererjobpk bigserial PRIMARY KEY,
    jobtype char(1) NOT NULL DEFAULT 'O',
    userprojectpk bigint NOT NULL REFERENCES userprojects,
    versionid uuid REFERENCES userprojectversions,
    ordernumber varchar(50),
    orderline int NOT NULL DEFAULT 0,
    status char(1) NOT NULL DEFAULT 'Q',
    message text,
    server varchar(100),
    processid bigint,
    renderermanageroverride boolean NOT NULL DEFAULT false,
    created timestamp NOT NULL DEFAULT LOCALTIMESTAMP,
    updated timestamp NOT NULL DEFAULT LOCALTIMESTAMP
);
CREATE TABLE pspaexports (
    pspaexportpk bigserial PRIMARY KEY,
    userprojectpk bigint NOT NULL REFERENCES userprojects,
    versionid uuid NOT NULL REFERENCES userprojectversions,
    recipients text NOT NULL DEFAULT '',
    created timestamp NOT NULL DEFAULT LOCALTIMESTAMP
);

-- Stores a new version of an account's project (the project is made on its first upload).
CREATE FUNCTION vellevanx.commituserproject(userid uuid, clientid uuid, installationid uuid, name varchar, producttype int,
    style int, projectxmlversion int, accessanywhere boolean, advisorrole boolean, projectxml xml, recovered boolean DEFAULT false)
RETURNS TABLE (userprojectpk bigint, versionid uuid, versionnumber int)
LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE pk bigint; n int;
BEGIN
    INSERT INTO userprojects AS p (userid, clientid, installationid, name, producttype, productsubtypepk, projectxmlversion, accessanywhere, advisorrole)
    VALUES ($1, $2, $3, COALESCE($4, ''), $5, $6, $7, $8, $9)
    ON CONFLICT (userid, clientid) DO UPDATE SET installationid = EXCLUDED.installationid, name = EXCLUDED.name,
        producttype = EXCLUDED.producttype, productsubtypepk = EXCLUDED.productsubtypepk, projectxmlversion = EXCLUDED.projectxmlversion,
        accessanywhere = EXCLUDED.accessanywhere, advisorrole = EXCLUDED.advisorrole, modified = LOCALTIMESTAMP
    RETURNING p.userprojectpk INTO pk;
    SELECT COALESCE(MAX(v.versionnumber), 0) + 1 INTO n FROM userprojectversions v WHERE v.userprojectpk = pk;
    RETURN QUERY INSERT INTO userprojectversions AS v (userprojectpk, versionnumber, installationid, projectxml, recovered)
        VALUES (pk, n, $3, $10, $11) RETURNING v.userprojectpk, v.versionid, v.versionnumber;
END
$$;

-- A version of an account's project (the latest when none is given).
CREATE FUNCTION vellevanx.getuserprojectxml(userid uuid, clientid uuid, versionid uuid DEFAULT NULL)
RETURNS TABLE (userprojectpk bigint, versionid uuid, versionnumber int, projectxml text)
LANGUAGE sql AS $$
    SELECT p.userprojectpk, v.versionid, v.versionnumber, v.projectxml::text
    FROM userprojects p JOIN userprojectversions v ON v.userprojectpk = p.userprojectpk
    WHERE p.userid = $1 AND p.clientid = $2 AND ($3 IS NULL OR v.versionid = $3)
    ORDER BY v.versionnumber DESC LIMIT 1
$$;

-- Whether the server holds the user image of that client id (in the images table, which the user images bring).
CREATE FUNCTION vellevanx.isuserimageregistered(clientid text) RETURNS boolean
LANGUAGE plpgsql STABLE AS $$
BEGIN
    RETURN EXISTS (SELECT 1 FROM images i WHERE replace(lower(i.clientid::text), '-', '') = replace(lower($1), '-', ''));
EXCEPTION WHEN undefined_table THEN
    RETURN false;
END
$$;

-- The client ids of the user images a stored version of a project uses and the server does not hold.
CREATE FUNCTION vellevanx.getmissingprojectassets(userid uuid, clientid uuid, versionnumber int)
RETURNS TABLE (assetclientid text)
LANGUAGE sql AS $$
    SELECT a.id FROM userprojects p JOIN userprojectversions v ON v.userprojectpk = p.userprojectpk
    CROSS JOIN LATERAL (SELECT (xpath('/image/@id', x))[1]::text AS id
                        FROM unnest(xpath('/Project/images/image[not(@isServerResource="true")]', v.projectxml)) x) a
    WHERE p.userid = $1 AND p.clientid = $2 AND v.versionnumber = $3 AND NOT vellevanx.isuserimageregistered(a.id)
$$;

-- An account's projects.
CREATE FUNCTION vellevanx.getuserprojects(userid uuid)
RETURNS TABLE (userprojectpk bigint, clientid uuid, name varchar, versions bigint, modified timestamp)
LANGUAGE sql AS $$
    SELECT p.userprojectpk, p.clientid, p.name, (SELECT COUNT(*) FROM userprojectversions v WHERE v.userprojectpk = p.userprojectpk), p.modified
    FROM userprojects p WHERE p.userid = $1 ORDER BY p.userprojectpk
$$;

-- One project of an account, by its client id.
CREATE FUNCTION vellevanx.getuserproject(clientid uuid, userid uuid)
RETURNS TABLE (userprojectpk bigint, clientid uuid, userid uuid, name varchar, producttype int, productsubtypepk int,
               projectxmlversion int, versions bigint, created timestamp, modified timestamp)
LANGUAGE sql AS $$
    SELECT p.userprojectpk, p.clientid, p.userid, p.name, p.producttype, p.productsubtypepk, p.projectxmlversion,
           (SELECT COUNT(*) FROM userprojectversions v WHERE v.userprojectpk = p.userprojectpk), p.created, p.modified
    FROM userprojects p WHERE p.clientid = $1 AND p.userid = $2
$$;

-- Publishes a version of an account's project: over another published version only with replacepublished;
-- queuerender queues the render of its web preview; finalize marks the project final.
-- Answers a result code: 0 done, 34 no such version of the account's project, 20 another version is published.
CREATE FUNCTION vellevanx.publishuserproject(userid uuid, clientid uuid, installationid uuid, versionid uuid,
    queuerender boolean, replacepublished boolean, finalize boolean) RETURNS int
LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE pk bigint;
BEGIN
    SELECT p.userprojectpk INTO pk FROM userprojects p JOIN userprojectversions v ON v.userprojectpk = p.userprojectpk
    WHERE p.userid = $1 AND p.clientid = $2 AND v.versionid = $4;
    IF pk IS NULL THEN RETURN 34; END IF;
    IF NOT $6 AND EXISTS (SELECT 1 FROM publisheduserprojects u WHERE u.userprojectpk = pk AND u.versionid <> $4) THEN RETURN 20; END IF;
    INSERT INTO publisheduserprojects (userprojectpk, versionid, installationid) VALUES (pk, $4, $3)
    ON CONFLICT (userprojectpk) DO UPDATE SET versionid = EXCLUDED.versionid, installationid = EXCLUDED.installationid, published = LOCALTIMESTAMP;
    IF $5 THEN INSERT INTO rendererjobs (jobtype, userprojectpk, versionid) VALUES ('W', pk, $4); END IF;
    IF $7 THEN UPDATE userprojects SET finalized = LOCALTIMESTAMP WHERE userprojectpk = pk; END IF;
    RETURN 0;
END
$$;

-- Takes back the published version of an account's project: 0 done, 34 nothing published.
CREATE FUNCTION vellevanx.unpublishuserproject(userid uuid, clientid uuid) RETURNS int
LANGUAGE plpgsql AS $$
BEGIN
    DELETE FROM publisheduserprojects u USING userprojects p
    WHERE u.userprojectpk = p.userprojectpk AND p.userid = $1 AND p.clientid = $2;
    RETURN CASE WHEN FOUND THEN 0 ELSE 34 END;
END
$$;

-- The published versions of an account's projects of one project XML version; with a client id (and project pk,
-- version id when given), that project's.
CREATE FUNCTION vellevanx.getpublishedprojects(userid uuid, projectxmlversion int DEFAULT NULL, clientid uuid DEFAULT NULL,
    projectpk bigint DEFAULT -1, versionid uuid DEFAULT NULL)
RETURNS TABLE (userprojectpk bigint, clientid uuid, versionid uuid, versionnumber int, name varchar, projectxmlversion int,
               published timestamp, projectxml text)
LANGUAGE sql AS $$
    SELECT p.userprojectpk, p.clientid, v.versionid, v.versionnumber, p.name, p.projectxmlversion, u.published, v.projectxml::text
    FROM publisheduserprojects u JOIN userprojects p ON p.userprojectpk = u.userprojectpk
    JOIN userprojectversions v ON v.versionid = u.versionid
    WHERE p.userid = $1 AND ($2 IS NULL OR p.projectxmlversion = $2) AND ($3 IS NULL OR p.clientid = $3)
      AND ($4 <= 0 OR p.userprojectpk = $4) AND ($5 IS NULL OR v.versionid = $5)
    ORDER BY u.published, p.userprojectpk
$$;

-- Finalizes an account's white-label project and queues its render: 0 done, 34 not the account's, 20 already final.
CREATE FUNCTION vellevanx.whitelabelfinalization(projectpk bigint, userid uuid) RETURNS int
LANGUAGE plpgsql AS $$
BEGIN
    IF NOT EXISTS (SELECT 1 FROM userprojects p WHERE p.userprojectpk = $1 AND p.userid = $2) THEN RETURN 34; END IF;
    UPDATE userprojects p SET finalized = LOCALTIMESTAMP WHERE p.userprojectpk = $1 AND p.finalized IS NULL;
    IF NOT FOUND THEN RETURN 20; END IF;
    INSERT INTO rendererjobs (jobtype, userprojectpk) VALUES ('F', $1);
    RETURN 0;
END
$$;

-- Records a PSPA export of the latest version of an account's project and answers it (nothing when not the account's).
CREATE FUNCTION vellevanx.exportpspa(projectpk bigint, userid uuid, recipients text)
RETURNS TABLE (pspaexportpk bigint, clientid uuid, projectxml text)
LANGUAGE sql AS $$
    WITH v AS (SELECT v.versionid, v.projectxml, p.clientid FROM userprojects p JOIN userprojectversions v ON v.userprojectpk = p.userprojectpk
               WHERE p.userprojectpk = $1 AND p.userid = $2 ORDER BY v.versionnumber DESC LIMIT 1),
         e AS (INSERT INTO pspaexports (userprojectpk, versionid, recipients) SELECT $1, v.versionid, COALESCE($3, '') FROM v
               RETURNING pspaexportpk)
    SELECT e.pspaexportpk, v.clientid, v.projectxml::text FROM e, v
$$;

-- A render job with what it renders: the project's owner and client id, and the version's XML. A project
-- without a job gives one row with no job.
CREATE VIEW rendererjobdetails AS
    SELECT j.rendererjobpk, j.jobtype::text AS jobtype, j.status::text AS status, j.ordernumber, j.orderline,
           p.userprojectpk, p.userid, p.clientid, p.projectxmlversion, v.versionid, v.projectxml::text AS projectxml
    FROM userprojects p LEFT JOIN rendererjobs j ON j.userprojectpk = p.userprojectpk
    CROSS JOIN LATERAL (SELECT v.versionid, v.projectxml FROM userprojectversions v
                        WHERE v.userprojectpk = p.userprojectpk AND (j.versionid IS NULL OR v.versionid = j.versionid)
                        ORDER BY v.versionnumber DESC LIMIT 1) v;

-- Hands the oldest queued job (of projects of that XML version; 0: any) to a render server.
CREATE FUNCTION vellevanx.getnextrendererjob(server varchar, projectxmlversion int, processid bigint)
RETURNS SETOF rendererjobdetails
LANGUAGE plpgsql AS $$
DECLARE pk bigint;
BEGIN
    SELECT j.rendererjobpk INTO pk FROM rendererjobs j JOIN userprojects p ON p.userprojectpk = j.userprojectpk
    WHERE j.status = 'Q' AND ($2 = 0 OR p.projectxmlversion = $2)
    ORDER BY j.rendererjobpk LIMIT 1 FOR UPDATE OF j SKIP LOCKED;
    UPDATE rendererjobs j SET status = 'P', server = $1, processid = $3, updated = LOCALTIMESTAMP WHERE j.rendererjobpk = pk;
    RETURN QUERY SELECT * FROM rendererjobdetails d WHERE d.rendererjobpk = pk;
END
$$;

-- The latest job of a user's project (or the project alone when it has none).
CREATE FUNCTION vellevanx.getrendererjobbyclientid(userid uuid, clientid uuid) RETURNS SETOF rendererjobdetails
LANGUAGE sql AS $$
    SELECT * FROM rendererjobdetails d WHERE d.userid = $1 AND d.clientid = $2 ORDER BY d.rendererjobpk DESC NULLS LAST LIMIT 1
$$;

-- The latest job of an order line.
CREATE FUNCTION vellevanx.getrendererjobbyordernumber(ordernumber varchar, orderline int) RETURNS SETOF rendererjobdetails
LANGUAGE sql AS $$
    SELECT * FROM rendererjobdetails d WHERE d.ordernumber = $1 AND d.orderline = $2 ORDER BY d.rendererjobpk DESC LIMIT 1
$$;

-- Records the new status of jobs (ids as a comma list). A status the renderer manager set (override) stands
-- against the render servers' reports unless they override too, or force.
CREATE FUNCTION vellevanx.updaterendererjobstatus(jobids varchar, status varchar, message text, override boolean, force boolean,
    OUT rowsaffected int)
LANGUAGE plpgsql AS $$
BEGIN
    UPDATE rendererjobs j SET status = $2, message = $3, renderermanageroverride = j.renderermanageroverride OR $4, updated = LOCALTIMESTAMP
    WHERE j.rendererjobpk = ANY (string_to_array($1, ',')::bigint[]) AND ($4 OR $5 OR NOT j.renderermanageroverride);
    GET DIAGNOSTICS rowsaffected = ROW_COUNT;
END
$$;
