-- User images, the S3 buckets that hold them, the MDS server resources and page thumbnails, the project ads.

-- S3 buckets: the user images by image type (0 original, 1 large, 2 preview, 3 thumbnail), and the public
-- images bucket (flags 1: anyone may read its folders) for project thumbnails and server resources.
CREATE TABLE s3buckets (
    bucketid smallint PRIMARY KEY,
    name varchar(100) NOT NULL,
    prefix varchar(100) NOT NULL DEFAULT '',
    accesskeyid varchar(100) NOT NULL,
    accesssecretkey varchar(100) NOT NULL,
    organization varchar(10) NOT NULL,
    flags int NOT NULL DEFAULT 0,
    imagetype int
);
INSERT INTO s3buckets VALUES
    (1, 'vellevan-userimages', 'images/', 'S3RVER', 'S3RVER', 'YB', 0, 0),
    (2, 'vellevan-userimages', 'images/', 'S3RVER', 'S3RVER', 'YB', 0, 1),
    (3, 'vellevan-userimages', 'images/', 'S3RVER', 'S3RVER', 'YB', 0, 2),
    (4, 'vellevan-userimages', 'images/', 'S3RVER', 'S3RVER', 'YB', 0, 3),
    (5, 'vellevan-public-images', '', 'S3RVER', 'S3RVER', 'YB', 1, NULL);

-- An image, by its client id (N form), with the account that first stored it and its main file (bucket/key), and
-- the accounts that hold it.
CREATE TABLE images (
    pk bigserial PRIMARY KEY,
    clientid varchar(32) NOT NULL UNIQUE,
    accountid uuid,
    filepath varchar(500)
);
CREATE TABLE accountimages (
    pk serial PRIMARY KEY,
    accountid varchar(36) NOT NULL,
    imagepk bigint NOT NULL REFERENCES images
);

-- The stored files of an image: one row a type, the copies pointing at the main row (parentpk).
CREATE TABLE userimages (
    userimagepk bigserial PRIMARY KEY,
    imagepk bigint NOT NULL REFERENCES images,
    ownerid varchar(32) NOT NULL,
    imagetype int NOT NULL,
    s3path varchar(500) NOT NULL,
    bucketid smallint NOT NULL REFERENCES s3buckets,
    filehash varchar(32),
    quality int NOT NULL DEFAULT 0,
    filesize int NOT NULL DEFAULT 0,
    installationid uuid,
    isybupload boolean NOT NULL DEFAULT false,
    uploaderemail varchar(200),
    thirdpartyuploadprojectpk bigint,
    parentpk bigint REFERENCES userimages,
    imageexif text,
    created timestamp NOT NULL DEFAULT LOCALTIMESTAMP
);

-- Registers a stored file of an image for its owner (the image and the owner's hold on it made when missing);
-- with userimagepktoupdate, the file is a copy of that main row.
CREATE FUNCTION vellevanx.registernewimage(ownerid varchar, clientid varchar, filename varchar, filehash varchar, quality int,
    filesize int, imagetype int, installationid uuid, bucketid smallint, isybupload boolean, uploaderemail varchar DEFAULT NULL,
    thirdpartyuploadprojectpk bigint DEFAULT NULL, userimagepktoupdate bigint DEFAULT NULL, imageexif text DEFAULT NULL,
    OUT userimagepk bigint)
LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE img bigint;
BEGIN
    INSERT INTO images (clientid, accountid) VALUES (registernewimage.clientid, registernewimage.ownerid::uuid) ON CONFLICT (clientid) DO NOTHING;
    SELECT i.pk INTO img FROM images i WHERE i.clientid = registernewimage.clientid;
    IF registernewimage.imagetype = 0 THEN
        UPDATE images i SET filepath = b.name || '/' || registernewimage.filename FROM s3buckets b
        WHERE i.pk = img AND b.bucketid = registernewimage.bucketid;
    END IF;
    IF NOT EXISTS (SELECT 1 FROM accountimages a WHERE a.accountid = registernewimage.ownerid AND a.imagepk = img) THEN
        INSERT INTO accountimages (accountid, imagepk) VALUES (registernewimage.ownerid, img);
    END IF;
    INSERT INTO userimages (imagepk, ownerid, imagetype, s3path, bucketid, filehash, quality, filesize, installationid, isybupload,
                            uploaderemail, thirdpartyuploadprojectpk, parentpk, imageexif)
    VALUES (img, registernewimage.ownerid, registernewimage.imagetype, registernewimage.filename, registernewimage.bucketid,
            registernewimage.filehash, registernewimage.quality, registernewimage.filesize, registernewimage.installationid,
            registernewimage.isybupload, registernewimage.uploaderemail, registernewimage.thirdpartyuploadprojectpk,
            registernewimage.userimagepktoupdate, registernewimage.imageexif)
    RETURNING userimages.userimagepk INTO registernewimage.userimagepk;
END
$$;

-- The newest file of each type of an image that an account holds.
CREATE VIEW accountuserimages AS
    SELECT DISTINCT ON (a.accountid, i.clientid, u.imagetype) a.accountid, i.clientid, u.*, b.name || '/' || u.s3path AS filepath
    FROM accountimages a JOIN images i ON i.pk = a.imagepk JOIN userimages u ON u.imagepk = i.pk JOIN s3buckets b ON b.bucketid = u.bucketid
    ORDER BY a.accountid, i.clientid, u.imagetype, u.userimagepk DESC;

-- Each owner's images with all their files, as the project image lists show them.
CREATE TABLE userimagecache (
    ownerid varchar(32) NOT NULL,
    clientid varchar(32) NOT NULL,
    filepath varchar(600),
    largepath varchar(600),
    previewpath varchar(600),
    thumbnailpath varchar(600),
    filehash varchar(32),
    quality int,
    filesize int,
    imageexif text,
    updated timestamp NOT NULL DEFAULT LOCALTIMESTAMP,
    PRIMARY KEY (ownerid, clientid)
);

CREATE FUNCTION vellevanx.updateuserimagecache(ownerid varchar, clientid varchar, OUT rowsaffected int)
LANGUAGE plpgsql AS $$
#variable_conflict use_column
BEGIN
    INSERT INTO userimagecache AS c (ownerid, clientid, filepath, largepath, previewpath, thumbnailpath, filehash, quality, filesize, imageexif)
    SELECT updateuserimagecache.ownerid, updateuserimagecache.clientid,
           max(u.filepath) FILTER (WHERE u.imagetype = 0), max(u.filepath) FILTER (WHERE u.imagetype = 1),
           max(u.filepath) FILTER (WHERE u.imagetype = 2), max(u.filepath) FILTER (WHERE u.imagetype = 3),
           max(u.filehash) FILTER (WHERE u.imagetype = 0), max(u.quality) FILTER (WHERE u.imagetype = 0),
           max(u.filesize) FILTER (WHERE u.imagetype = 0), max(u.imageexif) FILTER (WHERE u.imagetype = 0)
    FROM accountuserimages u
    WHERE u.accountid = updateuserimagecache.ownerid AND u.clientid = updateuserimagecache.clientid
    HAVING count(*) > 0
    ON CONFLICT (ownerid, clientid) DO UPDATE SET filepath = EXCLUDED.filepath, largepath = EXCLUDED.largepath,
        previewpath = EXCLUDED.previewpath, thumbnailpath = EXCLUDED.thumbnailpath, filehash = EXCLUDED.filehash,
        quality = EXCLUDED.quality, filesize = EXCLUDED.filesize, imageexif = EXCLUDED.imageexif, updated = LOCALTIMESTAMP;
    GET DIAGNOSTICS rowsaffected = ROW_COUNT;
END
$$;

-- Server resources of the design tool (asset type 0 background, 1 thumbnail, 2 sticker, by product type) and the
-- page thumbnails of projects (asset type 3); urls of the stored files.
CREATE TABLE serverresources (
    pk serial PRIMARY KEY,
    clientid varchar(36) NOT NULL,
    assettype int NOT NULL,
    producttype int NOT NULL DEFAULT -1,
    ownerid varchar(36) NOT NULL,
    name varchar(200),
    projectid varchar(40),
    url varchar(600) NOT NULL,
    lowresurl varchar(600),
    thumbnailurl varchar(600),
    filehash varchar(32),
    categories varchar(500),
    tags varchar(500),
    designername varchar(200),
    editorname varchar(200),
    created timestamp NOT NULL DEFAULT LOCALTIMESTAMP,
    UNIQUE (clientid, assettype, producttype)
);

CREATE FUNCTION vellevanx.saveserverresource(clientid varchar, assettype int, producttype int, ownerid varchar, name varchar, projectid varchar,
    url varchar, lowres varchar, thumbnail varchar, hash varchar, categories varchar, tags varchar, designer varchar, editor varchar)
RETURNS void LANGUAGE sql AS $$
    INSERT INTO serverresources (clientid, assettype, producttype, ownerid, name, projectid, url, lowresurl, thumbnailurl, filehash, categories, tags, designername, editorname)
    VALUES (clientid, assettype, producttype, ownerid, name, projectid, url, lowres, thumbnail, hash, categories, tags, designer, editor)
    ON CONFLICT ON CONSTRAINT serverresources_clientid_assettype_producttype_key DO UPDATE SET ownerid = EXCLUDED.ownerid, name = EXCLUDED.name,
        projectid = EXCLUDED.projectid, url = EXCLUDED.url, lowresurl = EXCLUDED.lowresurl, thumbnailurl = EXCLUDED.thumbnailurl,
        filehash = EXCLUDED.filehash, categories = EXCLUDED.categories, tags = EXCLUDED.tags, designername = EXCLUDED.designername,
        editorname = EXCLUDED.editorname, created = LOCALTIMESTAMP
$$;

-- The images of the latest version of a user's project (not its server resources) that the user's image cache
-- holds; a row of nulls when it holds none of them, no row when the user has no such project.
CREATE FUNCTION vellevanx.getuserprojectimages(projectid uuid, userid uuid)
RETURNS TABLE (clientid varchar, filepath varchar, largepath varchar, previewpath varchar, thumbnailpath varchar, filehash varchar,
               quality int, filesize int, updated timestamp)
LANGUAGE plpgsql STABLE AS $$
#variable_conflict use_column
DECLARE doc xml;
BEGIN
    SELECT v.projectxml INTO doc FROM userprojects p JOIN userprojectversions v ON v.userprojectpk = p.userprojectpk
    WHERE p.clientid = getuserprojectimages.projectid AND p.userid = getuserprojectimages.userid ORDER BY v.versionnumber DESC LIMIT 1;
    IF NOT FOUND THEN
        RETURN;
    END IF;
    RETURN QUERY SELECT c.clientid, c.filepath, c.largepath, c.previewpath, c.thumbnailpath, c.filehash, c.quality, c.filesize, c.updated
        FROM unnest(xpath('/Project/images/image[not(@isServerResource="true")]/@id', doc)) i(id)
        JOIN userimagecache c ON c.clientid = replace(lower(i.id::text), '-', '') AND c.ownerid = replace(getuserprojectimages.userid::text, '-', '');
    IF NOT FOUND THEN
        RETURN NEXT;
    END IF;
END
$$;

-- The thumbnail (bucket/key) of each project, for the editor and for SC uploads.
CREATE TABLE userprojectthumbnails (
    userprojectpk bigint NOT NULL,
    issc boolean NOT NULL,
    path varchar(600) NOT NULL,
    updated timestamp NOT NULL DEFAULT LOCALTIMESTAMP,
    PRIMARY KEY (userprojectpk, issc)
);
CREATE FUNCTION vellevanx.updateuserprojectthumbnail(projectid bigint, issc boolean, path varchar) RETURNS void
LANGUAGE sql AS $$
    INSERT INTO userprojectthumbnails (userprojectpk, issc, path) VALUES (projectid, issc, path)
    ON CONFLICT (userprojectpk, issc) DO UPDATE SET path = EXCLUDED.path, updated = LOCALTIMESTAMP
$$;

-- The ads that parents buy in a yearbook: the ad's own project and the yearbook project it goes in, the parent's
-- address, its state (S submitted, D denied, E exported) and the reason of a denial.
CREATE TABLE projectads (
    projectadpk serial PRIMARY KEY,
    projectpk bigint NOT NULL,
    yearbookprojectpk bigint NOT NULL,
    parentemail varchar(200) NOT NULL,
    parentname varchar(200) NOT NULL DEFAULT '',
    status char(1) NOT NULL DEFAULT 'S',
    denyreason text,
    exported timestamp
);

-- Exports the submitted ads of a yearbook project that the account owns: answers how many, or -1 when it doesn't own it.
CREATE FUNCTION vellevanx.exportprojectads(projectpk bigint, accountid uuid) RETURNS int
LANGUAGE plpgsql AS $$
DECLARE n int;
BEGIN
    IF NOT EXISTS (SELECT 1 FROM userprojects p WHERE p.userprojectpk = $1 AND p.userid = $2) THEN
        RETURN -1;
    END IF;
    UPDATE projectads a SET status = 'E', exported = LOCALTIMESTAMP WHERE a.yearbookprojectpk = $1 AND a.status = 'S';
    GET DIAGNOSTICS n = ROW_COUNT;
    RETURN n;
END
$$;
